/*
 * Checks that an interlocked device list, owned by the test class itself through ICPLLCOwner and
 * its UI board, keeps one selected mode and shows it on that board.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using System.Linq;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class ListTests : ICPLLCOwner
    {
        public string Name => "Test Driver";
        public CPLLCSDKExtensionUIBoard uiBoard { get; } = new CPLLCSDKExtensionUIBoard();

        [Fact]
        public void InterlockedListSelectsOnlyTheLastMode()
        {
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(this, new SOLNOTECListButtonsDevice(), "modes", 3);
            Assert.Equal("", list.Current);
            list.setMode("Heat");
            list.setMode("Cool");
            Assert.Equal("Cool", list.Current);
            // Of the selected buttons, only the one whose text is "Cool" is set.
            Assert.Equal(new[] { "Cool" }, uiBoard.selected.Where(b => b.Value).Select(b => uiBoard.text[b.Key]));
            list.setMode("Heat");
            Assert.Equal("Heat", list.Current);
            // Two modes take button keys 100 and 101, and selecting "Heat" again reuses its key
            // rather than adding a third.
            Assert.Equal(new[] { 100, 101 }, uiBoard.text.Keys.OrderBy(k => k));
        }
    }
}
