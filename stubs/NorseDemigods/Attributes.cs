// Stands in for the mod NorseDemigods' attributes: lasting gifts of a god, ticked with its abilities.
// Hare legs give a second jump in the air.
using UnityEngine;

namespace NorseDemigods.Attributes;

public abstract class DemigodAttribute
{
    public Player Owner;

    public virtual void Update(float dt)
    {
    }
}

public class AttributeHareLegs : DemigodAttribute
{
    // From the second jump until the owner is on the ground again.
    public bool HasJustDoubleJumped;
    private bool doubleJumped;
    private bool wasAirborne;

    public override void Update(float dt)
    {
        if (Owner.IsOnGround())
        {
            doubleJumped = HasJustDoubleJumped = wasAirborne = false;
            return;
        }
        // The press that left the ground is not a second jump.
        if (wasAirborne && !doubleJumped && ZInput.GetButtonDown("Jump"))
        {
            Owner.Jump(true);
            doubleJumped = HasJustDoubleJumped = true;
        }
        wasAirborne = true;
    }
}
