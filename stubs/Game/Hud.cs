// Stand-in for the game's HUD and terminal (HUDManager chat and health, Terminal, TerminalNode, TerminalKeyword) and the input system's InputAction.CallbackContext.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The HUD, chat and terminal are kept small here: a submitted chat line is stored and raised
    /// through ChatShown, the health and visor calls only store their values, and the terminal
    /// resolves a typed word through its keyword list. In this stub CallbackContext is an empty
    /// struct, unlike the Input System's, which carries the action, its phase and its value.
    /// </summary>
    public class InputAction { public struct CallbackContext { } }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    /// <summary>Host hook: each chat line as shown ("name: message", or the message alone for playerWhoSent -1).</summary>
    public static event Action<string> ChatShown;

    public TMP_InputField chatTextField;
    public string lastChatMessage = "";
    public List<string> ChatMessageHistory = new List<string>();
    public bool hudHidden;
    public int shownHealth = 100;
    public float visorCracks;

    void Awake() => Instance = this;

    /// <summary>Enter in the chat box: the local player's typed text goes out as chat.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitChat_performed(InputAction.CallbackContext context)
    {
        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        if (!me || !me.isTypingChat) return;
        string text = chatTextField.text.Trim();
        if (text.Length > 0 && !me.isPlayerDead) AddChatMessage(text, me.playerUsername, Array.IndexOf(StartOfRound.Instance.allPlayerScripts, me));
        chatTextField.text = "";
        me.isTypingChat = false;
    }

    void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        if (dontRepeat && chatMessage == lastChatMessage) return;
        lastChatMessage = chatMessage;
        string line = playerWhoSent == -1 || string.IsNullOrEmpty(nameOfUserWhoTyped) ? chatMessage : $"{nameOfUserWhoTyped}: {chatMessage}";
        ChatMessageHistory.Add(line);
        ChatShown?.Invoke(line);
    }

    public void UpdateHealthUI(int health, bool hurtPlayer = true) => shownHealth = health;
    public void SetCracksOnVisor(float amountOfCracks) => visorCracks = amountOfCracks;
    public void HideHUD(bool hide) => hudHidden = hide;
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "", creatureName;
    public bool clearPreviousText;
    public int maxCharactersToType = 25, creatureFileID = -1;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject
{
    public List<TerminalNode> enemyFiles = new List<TerminalNode>();
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes;
    public TerminalNode currentNode;

    /// <summary>A typed word: the page of the keyword it names (null when no keyword matches).</summary>
    public TerminalNode ParseWord(string word)
    {
        word = (word ?? "").Trim().ToLowerInvariant();
        if (word == "bestiary") return currentNode = Bestiary();
        TerminalKeyword k = terminalNodes.allKeywords.FirstOrDefault(x => x && x.word == word);
        return currentNode = k ? k.specialKeywordResult : null;
    }

    TerminalNode Bestiary()
    {
        var page = ScriptableObject.CreateInstance<TerminalNode>();
        page.displayText = "BESTIARY\n\n" + string.Join("\n", terminalNodes.enemyFiles.Select(n => n.creatureName)) + "\n";
        return page;
    }
}
