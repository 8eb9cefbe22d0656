/*
 * Checks that a narrowing selection chain reports items only along unbroken selected links, that
 * clearing reaches only streamed-in children, and that a cached streaming sequence caches one more
 * item per completed pass.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Fractalus.Tests
{
    public class SelectionTests
    {
        static NarrowingSelection<string> Node(string name, params INarrowingSelection[] children)
        {
            return new NarrowingSelection<string>(name, Name => Name, Name => children.ToList());
        }

        [Fact]
        public void SelectedItemsFollowTheSelectedChainAndClearSelectedReachesOnlyStreamedChildren()
        {
            var Leaf = Node("leaf");
            var Middle = Node("middle", Leaf);
            var Root = Node("root", Middle);
            Root.SelectedChild = Middle;
            Middle.SelectedChild = Leaf;
            Leaf.Selected = true;
            // Root is unselected, so the walk yields nothing despite Leaf being selected.
            Assert.Empty(Root.SelectedItems);
            Root.Selected = true;
            // The walk stops at Middle, which is still unselected.
            Assert.Equal(new[] { "root" }, Root.SelectedItems.Select(N => N.Name));
            Middle.Selected = true;
            Assert.Equal(new[] { "root", "middle", "leaf" }, Root.SelectedItems.Select(N => N.Name));

            // One full pass over the root's children streams Middle in, but not Middle's own.
            Assert.Empty(Root.Children.ToList());
            Root.ClearSelected();
            Assert.Empty(Root.SelectedItems);
            Assert.Null(Root.SelectedChild);
            // Middle was streamed in by the pass above, so clearing resets it; Leaf never was.
            Assert.False(Middle.Selected);
            Assert.Null(Middle.SelectedChild);
            Assert.True(Leaf.Selected);
        }

        [Fact]
        public void EachFullPassHandsOutOneMoreCachedItemAndAnEarlyStopOrAPassInsideAnotherHandsOutNone()
        {
            var Stream = new CachedStreamingEnumerable<int>(new[] { 1, 2, 3 }, false);
            using (var Open = Stream.GetEnumerator())
                Assert.True(Task.Run(() => Assert.Empty(Stream.ToList())).Wait(5000));
            // The first full pass sees an empty cache, then adds one item.
            Assert.Empty(Stream.ToList());
            Assert.Equal(new[] { 1 }, Stream.ToList());
            // Stopping early adds nothing to the cache.
            Assert.Equal(1, Stream.First());
            Assert.Equal(new[] { 1, 2 }, Stream.ToList());
            Assert.Equal(new[] { 1, 2, 3 }, Stream.ToList());
            // With three source items, growth stops here.
            Assert.Equal(new[] { 1, 2, 3 }, Stream.ToList());
        }
    }
}
