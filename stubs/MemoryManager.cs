// A plain stand-in for the memory pool of Agilent.Common.MemoryManager, which can't be had: the
// real pool hands out the data segments that algorithms fill, and would outgrow its callers here.
// It holds no segments, so there is nothing to clear.
namespace Agilent.Common.MemoryManager
{
    public static class MemoryManager
    {
        public static void ClearAllThreadSegments()
        {
        }

        public static void ClearAllSegments()
        {
        }
    }
}
