/*
 * Builds a menu tree that is narrowed one level at a time. Each node shows its name, and a
 * selected node also shows a column of its children to its right, or only its selected child and
 * that child's own column. Selection is kept as a Selected flag plus a SelectedChild link at each
 * level, and SelectedItems walks that chain from the root. Children come from a function called
 * once per node. They are wrapped in CachedStreamingEnumerable, which adds one source item to its
 * cache after each enumeration that runs to the end and is disposed. A list that is redrawn every
 * frame therefore grows by one entry per completed pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Fractalus
{
    /// <summary>
    /// Draw renders a node together with its visible children, while DrawSelf renders only the
    /// node's own name.
    /// </summary>
    public interface INarrowingSelection //used instead of a TreeView
    {
        string Name { get; }
        object SelectionObject { get; }

        IEnumerable<INarrowingSelection> SelectedItems { get; }
        INarrowingSelection SelectedChild { get; set; }

        IEnumerable<INarrowingSelection> Children { get; }

        void Draw(SpriteBatch SpriteBatch, SpriteFont Font, Vector2 Position, float YOffset);

        bool Selected { get; set; }
        void DrawSelf(SpriteBatch SpriteBatch, SpriteFont Font, Vector2 Position, float YOffset);

        Vector2 Dimensions(SpriteFont Font);
        void ClearSelected();
    }

    public class NarrowingSelection<T> : INarrowingSelection
    {
        private Func<T, IEnumerable<INarrowingSelection>> _GetChildItemsFunc;
        private IEnumerable<INarrowingSelection> _Children;
        private readonly T _SelectionObject;
        private string _Name;

        public bool Selected { get; set; }
        /// <summary>
        /// This clears the node and, recursively, only the children already in the cache. Walking
        /// the cache to its end also counts as a completed pass, so one more child is fetched
        /// afterwards.
        /// </summary>
        public void ClearSelected()
        {
            Selected = false;
            SelectedChild = null;

            if (_Children != null)
            {
                foreach (var Child in _Children)
                {
                    Child.ClearSelected();
                }
            }
        }
        public INarrowingSelection SelectedChild { get; set; }

        public object SelectionObject { get { return _SelectionObject; } }
        public string Name { get { return _Name; } }
        public IEnumerable<INarrowingSelection> Children { get { return _Children; } }

        public NarrowingSelection(T selectionObject, Func<T, string> nameFunc, Func<T, IEnumerable<INarrowingSelection>> getChildItemsFunc)
        {
            _SelectionObject = selectionObject;
            _Name = nameFunc(_SelectionObject);
            _GetChildItemsFunc = getChildItemsFunc;

            // The child function runs now, but the single-threaded wrapper starts with an empty
            // cache. No children are listed until later completed passes pull them in one at a
            // time.
            _Children = new CachedStreamingEnumerable<INarrowingSelection>(_GetChildItemsFunc(selectionObject), false);
        }

        public void DrawSelf(SpriteBatch SpriteBatch, SpriteFont Font, Vector2 Position, float YOffset)
        {
            // Position is a struct copy, so this offset does not reach the caller. Names whose Y
            // falls outside -100 to 1000 are skipped.
            Position.Y += YOffset;

            if (Position.Y >= -100 && Position.Y < 1000)
            {
                // A black copy two pixels down and to the right acts as a drop shadow under the
                // text; selected names are drawn in yellow.
                SpriteBatch.DrawString(Font, Name, new Vector2(Position.X + 2, Position.Y + 2), Color.Black);
                SpriteBatch.DrawString(Font, Name, Position, Selected ? Color.Yellow : Color.White);
            }
        }

        public void Draw(SpriteBatch SpriteBatch, SpriteFont Font, Vector2 Position, float YOffset)
        {
            if (Selected)
            {
                // The selected node itself ignores YOffset, so scrolling moves only the child
                // column beside it.
                DrawSelf(SpriteBatch, Font, Position, 0);

                // Children start 10 pixels past the end of this node's name.
                Position.X += Font.MeasureString(Name).X + 10;

                if (SelectedChild == null)
                {
                    if (Children != null)
                    {
                        // Breaking out early disposes the enumerator before it reaches the end.
                        // That pass does not count as completed, so a list that already overflows
                        // the screen stops fetching further children.
                        foreach (var Child in Children)
                        {
                            Child.DrawSelf(SpriteBatch, Font, Position, YOffset);

                            Position.Y += Font.LineSpacing;

                            if (Position.Y + YOffset > FractalusGame.ScreenHeight)
                                break;
                        }
                    }
                }
                else if (Children != null)
                {
                    //Calculate where to start drawing so the selected child lines up with this item
                    Position.Y -= (Children.TakeWhile(NS => !NS.Selected).Count() * Font.LineSpacing);

                    // Unselected children draw nothing in Draw, so only the selected child
                    // appears, and it appears at this node's height. For example, with LineSpacing
                    // 20 and the selected child third in the list, drawing starts 40 pixels higher
                    // and gains 20 for each of the two children before it.
                    foreach (var Child in Children)
                    {
                        Child.Draw(SpriteBatch, Font, Position, YOffset);

                        Position.Y += Font.LineSpacing;

                        if (Position.Y + YOffset > 1000)
                            break;
                    }
                }
            }
        }

        public Vector2 Dimensions(SpriteFont Font)
        {
            return Font.MeasureString(Name);
        }


        public IEnumerable<INarrowingSelection> SelectedItems
        {
            get
            {
                INarrowingSelection CurrentNode = this;

                // Yields this node and then each selected descendant along the SelectedChild
                // links, stopping at the first null or unselected link. An unselected root yields
                // nothing.
                while (CurrentNode != null && CurrentNode.Selected)
                {
                    yield return CurrentNode;
                    CurrentNode = CurrentNode.SelectedChild;
                }
            }
        }
    }

    /// <summary>
    /// Shares one source enumerator among many readers. Every reader sees only the cached prefix,
    /// and the cache grows by one source item after each reader that ran to the end is disposed.
    /// With a source of three items, the first pass yields nothing, the next yields one item, then
    /// two, then three. The pass that yields all three finds the source exhausted, and fetching
    /// stops.
    /// </summary>
    public class CachedStreamingEnumerable<T> : IEnumerable<T>
    {
        public CachedStreamingEnumerable(IEnumerable<T> Source, bool MultiThreaded)
        {
            this.MultiThreaded = MultiThreaded;

            if (Source == null)
                throw new ArgumentNullException("Source");

            this._SourceEnumerator = Source.GetEnumerator();
        }

        /// <summary>
        /// Wraps a List enumerator over the cache. On Dispose it reports through Disposed whether
        /// MoveNext ever returned false, which is what counts as a completed pass.
        /// </summary>
        public class CachedStreamingEnumerator : IEnumerator<T>
        {
            public event EventHandler<DisposedEventArgs> Disposed;

            public CachedStreamingEnumerator(IEnumerator<T> UnderlyingEnumerator)
            {
                _UnderlyingEnumerator = UnderlyingEnumerator;
            }

            public T Current { get { return _UnderlyingEnumerator.Current; } }

            public void Dispose()
            {
                _UnderlyingEnumerator.Dispose();
                if (Disposed != null)
                    Disposed(this, new DisposedEventArgs(_FinishedEnumerating));
            }

            object System.Collections.IEnumerator.Current { get { return _UnderlyingEnumerator.Current; } }
            public bool MoveNext()
            {
                var Result = _UnderlyingEnumerator.MoveNext();
                if (!Result) //At the end
                    _FinishedEnumerating = true;
                return Result;
            }
            public void Reset()
            {
                // Clearing the flag means only a fresh run to the end counts as completed.
                _FinishedEnumerating = false;
                _UnderlyingEnumerator.Reset();
            }

            public class DisposedEventArgs : EventArgs
            {
                public bool CompletedEnumeration;

                public DisposedEventArgs(bool completedEnumeration)
                {
                    CompletedEnumeration = completedEnumeration;
                }
            }

            private IEnumerator<T> _UnderlyingEnumerator;
            private bool _FinishedEnumerating = false;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private IEnumerator<T> _SourceEnumerator;
        private bool _GettingNextItem = false;
        private bool _EndOfSourceEnumerator = false;
        /// <summary>
        /// Counts enumerators that have been handed out and not yet disposed; the cache list is
        /// changed only while this is zero.
        /// </summary>
        private int _EnumerationCount = 0;
        private bool MultiThreaded = true;
        private List<T> _CachedValues = new List<T>();
        private object _CachedValuesLock = new object();
        private System.Threading.ManualResetEvent _CachedValuesSafe = new System.Threading.ManualResetEvent(true);

        private void Enum_Disposed(object sender, CachedStreamingEnumerator.DisposedEventArgs e)
        {
            lock (_CachedValuesLock)
            {
                _EnumerationCount--;

                System.Threading.Monitor.Pulse(_CachedValuesLock);
            }

            // The _GettingNextItem check stops two completed passes from fetching source items at
            // the same time. Single-threaded, a pass that ends while another enumerator is open
            // fetches nothing, as AddNextItem would wait on this thread for that one to close.
            if (e.CompletedEnumeration && !_EndOfSourceEnumerator && !_GettingNextItem && (MultiThreaded || _EnumerationCount == 0))
            {
                //If the enumeration was completed and the source isn't empty
                //Lets get the next item in the source
                _GettingNextItem = true;

                if (MultiThreaded)
                    System.Threading.ThreadPool.QueueUserWorkItem(Arg => AddNextItem());
                else
                    AddNextItem();
            }
        }

        private void AddNextItem()
        {
            // The source is advanced outside the lock, so readers can still start and finish
            // passes while the source produces its next item.
            if (_SourceEnumerator.MoveNext())
            {
                lock (_CachedValuesLock)
                {
                    // A List enumerator throws once its list changes, so the add waits until every
                    // open enumerator is disposed. Wait releases the lock, and Enum_Disposed
                    // pulses it after each disposal.
                    while (_EnumerationCount > 0)
                        System.Threading.Monitor.Wait(_CachedValuesLock);

                    _CachedValues.Add(_SourceEnumerator.Current);
                }
            }
            else
            {
                // Once the source is exhausted, Enum_Disposed never starts another fetch.
                _EndOfSourceEnumerator = true;
            }

            // The flag is cleared whether or not an item was added, so the next completed pass may
            // fetch again.
            _GettingNextItem = false;
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (_CachedValuesLock)
            {
                // Each enumerator must be disposed, as foreach does. One left open keeps
                // _EnumerationCount above zero, which stops single-threaded fetching and makes a
                // pending add wait.
                var Enum = new CachedStreamingEnumerator(_CachedValues.GetEnumerator());
                Enum.Disposed += Enum_Disposed;
                _EnumerationCount++;

                return Enum;
            }
        }
    }
}
