// Stand-in for the COM runtime's Marshal.ReleaseComObject, which OfficeOperate calls on each Excel
// range it deletes: not the runtime itself. These machines have no COM, and the Excel stand-in's
// objects are plain .NET objects, which the runtime's call refuses. Declared in OfficeOperate's own
// namespace, this class is the one that its call binds to; a plain object holds no COM reference,
// so there is nothing to release.
namespace ReadWordContents
{
    public static class Marshal
    {
        /// <summary>Returns the references left, which is none.</summary>
        public static int ReleaseComObject(object o)
        {
            return 0;
        }
    }
}
