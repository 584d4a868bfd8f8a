// Stands in for the unserved Vortice.MediaFoundation package: the Media Foundation error codes the
// callers compare against (mferror.h).
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class ResultCode
{
    /// <summary>MF_E_INVALIDSTREAMNUMBER: the stream index does not exist (for example, no audio stream).</summary>
    public static readonly Result Invalidstreamnumber = new(unchecked((int)0xC00D36B3));
}
