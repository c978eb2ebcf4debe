namespace Logic
{
    public enum TriggerCondition
    {
        DontCare,
        High,
        Low,
        RisingEdge,
        FallingEdge
    }

    /// <summary>
    /// One condition per channel; channel n is bit n of a sample. Edges compare a value with the
    /// one passed just before it.
    /// </summary>
    public class Trigger
    {
        private TriggerCondition[] conditions = new TriggerCondition[8];

        // -1 means no value has been passed since the last reset, so no edge can hold.
        private int previousValue = -1;

        public TriggerCondition this[int channel]
        {
            get
            {
                return conditions[channel];
            }
            set
            {
                conditions[channel] = value;
            }
        }

        public void ResetState()
        {
            previousValue = -1;
        }

        public bool DoesIntSatisfyTrigger(int value)
        {
            int previous = previousValue;
            previousValue = value;

            for (int channel = 0; channel < conditions.Length; channel++)
            {
                bool high = (value & (1 << channel)) != 0;
                bool wasHigh = (previous & (1 << channel)) != 0;

                switch (conditions[channel])
                {
                    case TriggerCondition.High:
                        if (!high)
                            return false;
                        break;
                    case TriggerCondition.Low:
                        if (high)
                            return false;
                        break;
                    case TriggerCondition.RisingEdge:
                        if (previous < 0 || wasHigh || !high)
                            return false;
                        break;
                    case TriggerCondition.FallingEdge:
                        if (previous < 0 || !wasHigh || high)
                            return false;
                        break;
                }
            }

            return true;
        }
    }
}
