namespace RalveDor.Models
{
    /// <summary>
    /// Where a target lies from an aim transform: DegreesY is the yaw (positive to the right), DegreesX the
    /// pitch (negative up), Distance in metres.
    /// </summary>
    public class DegreesSpecifier
    {
        public float DegreesX { get; set; }
        public float DegreesY { get; set; }
        public float Distance { get; set; }
    }
}
