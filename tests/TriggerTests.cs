using Logic;
using Xunit;

namespace Logic.Tests
{
    public class TriggerTests
    {
        [Fact]
        public void TriggerHoldsWhenEveryChannelConditionHolds()
        {
            Trigger trigger = new Trigger();
            // Every channel on don't care: the first value already satisfies it.
            Assert.True(trigger.DoesIntSatisfyTrigger(0x00));

            // Levels: channel 1 high and channel 2 low.
            trigger[1] = TriggerCondition.High;
            trigger[2] = TriggerCondition.Low;
            Assert.True(trigger.DoesIntSatisfyTrigger(0x02));
            Assert.False(trigger.DoesIntSatisfyTrigger(0x06));
            Assert.False(trigger.DoesIntSatisfyTrigger(0x00));

            // Edges compare with the value passed just before; after a reset there is none.
            trigger[0] = TriggerCondition.RisingEdge;
            trigger.ResetState();
            Assert.False(trigger.DoesIntSatisfyTrigger(0x03));
            Assert.False(trigger.DoesIntSatisfyTrigger(0x02));
            Assert.True(trigger.DoesIntSatisfyTrigger(0x03));
            Assert.False(trigger.DoesIntSatisfyTrigger(0x03));
            Assert.False(trigger.DoesIntSatisfyTrigger(0x02));
            Assert.False(trigger.DoesIntSatisfyTrigger(0x07));

            trigger[0] = TriggerCondition.FallingEdge;
            Assert.True(trigger.DoesIntSatisfyTrigger(0x02));
            trigger.ResetState();
            Assert.False(trigger.DoesIntSatisfyTrigger(0x02));
        }
    }
}
