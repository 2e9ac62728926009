/*
 * A BeltVisualController subclass adding nothing; Initialize and RemoveVisual are inherited
 * unchanged.
 */
namespace MivaRo.ScoutUtilityBelt.Items
{
    public class FlareBeltController : BeltVisualController
    {
    }
}
