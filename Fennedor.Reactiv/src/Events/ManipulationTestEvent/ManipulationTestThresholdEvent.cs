/*
 * Test message carrying one manipulation threshold distance as a double.
 */
namespace Fennedor.Reactiv.Events.ManipulationTestEvent
{
    public class ManipulationTestThresholdEvent
    {
        public ManipulationTestThresholdEvent(double dist)
        {
            Distance = dist;
        }
        public double Distance { get; }
    }
}
