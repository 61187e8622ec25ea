using System;
using DravaLix.PkgTextEdit;
using Xunit;

namespace DravaLix.Tests
{
    public class UndoBufferTests
    {
        [Fact]
        public void UndoThenRedoReturnsTheSameOperations()
        {
            var buffer = new UndoBuffer();
            var insert = new InsertOperation(2, new System.Collections.Generic.List<string> { "<Joint />" });
            var swap = new SwapCommands(2, 3);
            buffer.Push(insert);
            buffer.Push(swap);

            Assert.Same(swap, buffer.Pop());
            Assert.Same(insert, buffer.Pop());
            Assert.False(buffer.CanUndo);
            Assert.Same(insert, buffer.Stash());
            Assert.Same(swap, buffer.Stash());
            Assert.False(buffer.CanRedo);
        }
    }
}
