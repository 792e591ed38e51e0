/*
 * Checks that the interlocked button list keeps one selection. press takes a zero-based index
 * while Current ends in a one-based number, and setMode selects by name.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class InterlockTests
    {
        /// <summary>
        /// Has no members of its own, enough to give the list an owner.
        /// </summary>
        private class Host : ICPLLCOwner
        {
        }

        [Fact]
        public void PressingOneButtonClearsTheOthers()
        {
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(new Host(), new SOLNOTECListButtonsDevice(), "source", 4);

            Assert.Equal("", list.Current);
            list.press(0);
            list.press(2);
            Assert.Equal("source3", list.Current);

            list.setMode("SOURCE2");
            Assert.Equal("source2", list.Current);
        }
    }
}
