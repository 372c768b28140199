using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    //
    // Summary:
    //     The InwLTransform3f3 interface supports Autodesk Navisworks c-class transformations
    //     through this matrix.
    [ComImport]
    [Guid("91E7D369-A6FC-40FF-A78B-4783B679443F")]
    public interface InwLTransform3f3 : InwLTransform3f2
    {
        //
        // Summary:
        //     A different matrix was defined, c-class to world.
        [DispId(1610809344)]
        object Matrix
        {
            // Returns a SAFEARRAY of 16 doubles, which the caller reads with one-based indices
            // 1..16.
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(1610809344)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
        }
    }
}
