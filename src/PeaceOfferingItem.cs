namespace CybeNia;

/// <summary>Biddy's gift. Accepting it, by picking it up, gives the player his blessing.</summary>
public class PeaceOfferingItem : GrabbableObject
{
    public override void GrabItem()
    {
        base.GrabItem();
        BiddyBlessing.Grant(playerHeldBy);
    }
}
