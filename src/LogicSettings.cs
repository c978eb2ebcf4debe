/*
 * Holds the three capture settings that a Session carries: the sample rate and how many samples to
 * keep before and after the trigger.
 */
namespace Logic
{
    public class LogicSettings
    {
        private int sampleRateHz;
        private int samplesToCollectPreTrigger;
        private int samplesToCollectPostTrigger;

        /// <summary>
        /// Setters store any value without checks, so a zero rate or a negative count is kept as
        /// given.
        /// </summary>
        public int SampleRateHz
        {
            get
            {
                return sampleRateHz;
            }
            set
            {
                sampleRateHz = value;
            }
        }

        public int SamplesToCollectPreTrigger
        {
            get
            {
                return samplesToCollectPreTrigger;
            }
            set
            {
                samplesToCollectPreTrigger = value;
            }
        }

        /// <summary>
        /// The engine tests expect this value to read back unchanged after a Stop ends a capture
        /// early.
        /// </summary>
        public int SamplesToCollectPostTrigger
        {
            get
            {
                return samplesToCollectPostTrigger;
            }
            set
            {
                samplesToCollectPostTrigger = value;
            }
        }
    }
}
