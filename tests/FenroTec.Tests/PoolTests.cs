/*
 * Checks Pool<T> as a first-in first-out store: Pick returns put elements in order, and on an
 * empty pool makes one with the delegate or returns the default without one; Fill adds elements
 * and Clear removes them all.
 */
using System.Collections.Generic;
using DordaLio.Utils;
using Xunit;

namespace FenroTec.Tests
{
    public class PoolTests
    {
        [Fact]
        public void Pick_ReturnsElementsInTheOrderTheyWerePut()
        {
            var pool = new Pool<string>(0);

            pool.PutRange(new List<string> { "a", "b" });
            pool.Put("c");

            Assert.Equal(3, pool.Count());
            Assert.Equal(new[] { "a", "b", "c" }, new[] { pool.Pick(), pool.Pick(), pool.Pick() });
            Assert.Equal(0, pool.Count());
        }

        [Fact]
        public void Pick_OnAnEmptyPool_CreatesWithTheDelegate_ElseDefault()
        {
            var made = 0;
            var withDelegate = new Pool<string>(() => "n" + ++made, 1);
            var withoutDelegate = new Pool<string>(1);

            Assert.Equal("n1", withDelegate.Pick());
            Assert.Equal("n2", withDelegate.Pick());
            // Without a delegate an empty Pick returns null, the default for string, each time.
            Assert.Null(withoutDelegate.Pick());
            Assert.Null(withoutDelegate.Pick());
        }

        [Fact]
        public void Fill_AddsWhateverTheCount_AndClearEmpties()
        {
            var pool = new Pool<object>(() => new object(), 2);

            pool.Fill(3);
            // The expected 5 is the 2 given to the constructor plus the 3 that Fill adds.
            Assert.Equal(5, pool.Count());

            pool.Clear();
            Assert.Equal(0, pool.Count());
        }
    }
}
