// Stand-in for the sample format enum of the native media library.
namespace Talvomex.Csharp.Native
{
    public enum SampleFormat
    {
        // Signed 16-bit PCM.
        s16
    }
}
