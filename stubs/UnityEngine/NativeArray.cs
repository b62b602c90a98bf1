// Stand-in for the engine's NativeArray: here a plain managed array.
namespace Unity.Collections
{
    public partial struct NativeArray<T> where T : struct
    {
        private T[] _items;

        public NativeArray(T[] array)
        {
            _items = array;
        }

        public T[] ToArray() => (T[])_items.Clone();
    }
}
