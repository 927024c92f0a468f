using System;
using System.Text;
using DordaLio.Utils;

namespace PoolExample
{
    /// <summary>
    /// Shows Pool&lt;T&gt;: pick, put back, clear, and pick from an empty pool.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var made = 0;
            var pool = new Pool<StringBuilder>(() => new StringBuilder("objet " + ++made), 2);
            Console.WriteLine("Créés : " + made + ", Count() = " + pool.Count());

            var first = pool.Pick();
            Console.WriteLine("Pick() -> " + first + ", Count() = " + pool.Count());

            pool.Put(first);
            Console.WriteLine("Put(" + first + "), Count() = " + pool.Count());

            pool.Clear();
            Console.WriteLine("Clear(), Count() = " + pool.Count());

            var fresh = pool.Pick();
            Console.WriteLine("Pick() sur pool vide -> " + fresh + ", Count() = " + pool.Count());
        }
    }
}
