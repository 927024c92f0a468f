/*
 * Keeps reusable elements in a first-in first-out queue. The constructors prefill it with capacity
 * elements. Pick hands out a stored element, or makes a new one when the queue is empty, and Put
 * or PutRange return elements to it. New elements come from the optional factory, or are
 * default(T) without one.
 */
using System;
using System.Collections.Generic;

namespace DordaLio.Utils
{
    public class Pool<T>
    {
        private Queue<T> Storage;
        private Func<T> Constructor;
        /// <summary>
        /// Without a factory, the prefill enqueues capacity copies of default(T), so Pick yields
        /// null for reference types.
        /// </summary>
        public Pool(int capacity)
        {
            this.Constructor = null;
            this.Storage = new Queue<T>(capacity);
            this.Fill(capacity);
        }

        public Pool(Func<T> constructor, int capacity)
        {
            this.Constructor = constructor;
            this.Storage = new Queue<T>(capacity);
            this.Fill(capacity);
        }

        public void Fill(int quantity)
        {
            for (var n = 0; n < quantity; n++)
            {
                this.Storage.Enqueue(this.CreateElement());
            }
        }

        public void Clear()
        {
            this.Storage.Clear();
        }

        public int Count()
        {
            return this.Storage.Count;
        }

        public T Pick()
        {
            if (this.Storage.Count > 0)
                return this.Storage.Dequeue();
            else
                return this.CreateElement();
            
        }

        /// <summary>
        /// No limit is checked, so the queue can grow past the starting capacity.
        /// </summary>
        public void Put(T element)
        {
            this.Storage.Enqueue(element);
        }

        public void PutRange(IList<T> elements)
        {
            var quantity = elements.Count;
            for (var n = 0; n < quantity; n++)
            {
                this.Put(elements[n]);
            }
        }

        private T CreateElement()
        {
            if (this.Constructor != null)
                return this.Constructor();
            else
                return default(T);
        }
    }
}
