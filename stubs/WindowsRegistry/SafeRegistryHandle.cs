// Stand-in for Microsoft.Win32.SafeHandles.SafeRegistryHandle on non-Windows builds: a token for an open key of
// the registry stand-in. It owns no operating-system resource.
namespace Microsoft.Win32.SafeHandles;

public sealed class SafeRegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SafeRegistryHandle(IntPtr preexistingHandle, bool ownsHandle)
        : base(ownsHandle)
    {
        SetHandle(preexistingHandle);
    }

    protected override bool ReleaseHandle() => true;
}
