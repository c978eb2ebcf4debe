/*
 * Pairs the channel trigger with the capture settings an AcquisitionEngine takes.
 */
namespace Logic
{
    public class Session
    {
        public Trigger trigger = new Trigger();
        public LogicSettings logicSettings = new LogicSettings();
    }
}
