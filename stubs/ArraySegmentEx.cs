// Stands in for ArraySegmentEx of Agilent.SAPhysics.DataMarshalling, which can't be had: a part of
// an array, count elements from offset.
namespace Agilent.SAPhysics.DataMarshalling
{
    public class ArraySegmentEx<T>
    {
        private T[] m_Array;
        private int m_Offset;
        private int m_Count;

        public ArraySegmentEx(T[] array, int offset, int count)
        {
            m_Array = array;
            m_Offset = offset;
            m_Count = count;
        }

        public int Length { get { return m_Count; } }
        public int InnerLowerBound { get { return m_Offset; } }

        public T[] InnerArray()
        {
            return m_Array;
        }
    }
}
