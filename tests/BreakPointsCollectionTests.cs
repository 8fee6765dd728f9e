using System.Collections.Generic;
using Debugger.Interfaces.BreakPoints;
using Xunit;

namespace Tests
{
    public class BreakPointsCollectionTests
    {
        readonly BreakPointsCollection collection = new BreakPointsCollection();
        readonly List<string> events = new List<string>();

        public BreakPointsCollectionTests()
        {
            collection.BreakPointAdded += (s, e) => events.Add("added " + e.BreakPoint.LineNumber);
            collection.BreakPointChanged += (s, e) => events.Add("changed " + e.BreakPoint.LineNumber);
            collection.BreakPointRemoved += (s, e) => events.Add("removed " + e.BreakPoint.LineNumber);
        }

        [Fact]
        public void SecondAddOnALineOnlyUpdatesEnabled()
        {
            Assert.Equal(0, collection.Add(new BreakPoint(3)));
            Assert.Equal(0, collection.Add(new BreakPoint(3, false)));
            Assert.Single(collection);
            Assert.False(collection.GetAtLine(3).Enabled);
            Assert.Equal(new[] { "added 3", "changed 3" }, events);
        }

        [Fact]
        public void ChangedFiresForLineAndEnabledButNotTag()
        {
            BreakPoint bp = new BreakPoint(4);
            collection.Add(bp);
            bp.Tag = "x";
            bp.LineNumber = 6;
            bp.Enabled = false;
            bp.Enabled = false;
            Assert.Equal(new[] { "added 4", "changed 6", "changed 6" }, events);
            Assert.Same(bp, collection.GetAtLine(6));
            Assert.Throws<System.ArgumentException>(() => collection.GetAtLine(4));
        }

        [Fact]
        public void RemoveRemoveAtAndRemoveAllFireRemovedAndUnhook()
        {
            BreakPoint first = new BreakPoint(1);
            collection.Add(first);
            collection.Add(new BreakPoint(2));
            collection.Add(new BreakPoint(5));
            collection.Remove(new BreakPoint(1));
            collection.Remove(new BreakPoint(9));
            collection.RemoveAt(0);
            collection.RemoveAt(7);
            collection.Add(new BreakPoint(8));
            collection.RemoveAll();
            first.Enabled = false;
            Assert.Empty(collection);
            Assert.Equal(new[] { "added 1", "added 2", "added 5", "removed 1", "removed 2", "added 8", "removed 5", "removed 8" }, events);
        }
    }
}
