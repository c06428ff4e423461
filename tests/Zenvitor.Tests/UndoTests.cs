/*
 * Tests the undo manager used by the timeline. Recording an action also runs it. Undo and Redo
 * move it between the two histories, and CanUndo and CanRedo reflect those histories. Consecutive
 * sets of the same property merge into one step. RunWithOutUndo runs work without keeping it in
 * history. Cancel rolls back only what was recorded after CancelFlag was set.
 */
using System.Collections.Generic;
using Xunit;
using Zenvitor.VideoEditor.Undo;

namespace Zenvitor.Tests
{
    // App.ActionManager is an ActionManagerEx(300); the timeline records Undo/ actions on it.
    public class UndoTests
    {
        public class Clip
        {
            public double Left { get; set; }
        }

        /// <summary>
        /// The action runs list.Remove when done and list.Add when undone.
        /// </summary>
        private static RemoveItemAction<string> Remove(List<string> list, string item) =>
            new RemoveItemAction<string>(list.Add, i => list.Remove(i), item);

        [Fact]
        public void Record_undo_redo_with_can_undo_and_can_redo()
        {
            var am = new ActionManagerEx(300);
            var list = new List<string> { "a" };

            // Recording runs the removal at once; the list is empty before any Undo.
            am.RecordAction(Remove(list, "a"));
            Assert.Empty(list);
            Assert.True(am.CanUndo);
            Assert.False(am.CanRedo);

            am.Undo();
            Assert.Equal(new[] { "a" }, list);
            Assert.False(am.CanUndo);
            Assert.True(am.CanRedo);

            am.Redo();
            Assert.Empty(list);
            Assert.True(am.CanUndo);
            Assert.False(am.CanRedo);
        }

        [Fact]
        public void Consecutive_sets_of_one_property_merge_into_one_step()
        {
            var am = new ActionManagerEx(300);
            var clip = new Clip { Left = 1 };

            // The arguments are the target, the property name, the new value and the old value.
            am.RecordAction(new SetPropertyActionEx(clip, nameof(Clip.Left), 2.0, 1.0));
            am.RecordAction(new SetPropertyActionEx(clip, nameof(Clip.Left), 3.0, 2.0));
            Assert.Equal(3, clip.Left);

            // One Undo returns Left from 3 to 1 and leaves nothing to undo, which shows that the
            // two sets merged.
            am.Undo();
            Assert.Equal(1, clip.Left);
            Assert.False(am.CanUndo);
        }

        [Fact]
        public void RunWithOutUndo_runs_actions_without_recording_them()
        {
            var am = new ActionManagerEx(300);
            var list = new List<string> { "a" };

            am.RunWithOutUndo(() => am.RecordAction(Remove(list, "a")));

            Assert.Empty(list);
            Assert.False(am.CanUndo);
            // The action still runs. Recording is back on afterwards, but nothing was added to
            // history.
            Assert.True(am.IsRecording);
        }

        [Fact]
        public void Cancel_undoes_back_to_the_mark()
        {
            var am = new ActionManagerEx(300);
            var list = new List<string> { "a", "b", "c", "d" };
            am.RecordAction(Remove(list, "a"));

            am.BeginCancel();
            am.RecordAction(Remove(list, "b"));
            // b was recorded after BeginCancel but before this flag, and it stays removed. Only c
            // and d are rolled back by Cancel.
            am.CancelFlag = true;
            am.RecordAction(Remove(list, "c"));
            am.RecordAction(Remove(list, "d"));
            am.Cancel();

            // The list is empty before Cancel. Undoing d and then c re-adds them in that order,
            // and the earlier steps stay undoable.
            Assert.Equal(new[] { "d", "c" }, list); // undone newest first, "b" stays removed
            Assert.True(am.CanUndo);
        }
    }
}
