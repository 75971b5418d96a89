using System.IO;
using System.Text;

namespace ZenveRia.Core.Service;

/// <summary>
/// A STOMP connection's byte stream (a NetworkStream or an SslStream), read and written a frame at a time.
/// </summary>
public class StompStream
{
    private readonly Stream stream;

    public StompStream(Stream stream)
    {
        this.stream = stream;
    }

    /// <summary>
    /// The text up to the NUL that ends a frame, or null when the stream ends first.
    /// </summary>
    public string ReadFrame()
    {
        var bytes = new MemoryStream();
        int b;
        // ReadByte returns -1 at the end of the stream and 0 for the NUL that ends a frame, and
        // the loop stops on either. All bytes are decoded together, so multi-byte UTF-8 characters
        // are never split.
        while ((b = stream.ReadByte()) > 0)
        {
            bytes.WriteByte((byte)b);
        }

        // A partial frame cut off by the end of the stream is dropped and reported as the end.
        return b == 0 ? Encoding.UTF8.GetString(bytes.ToArray()) : null;
    }

    public void Write(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        // Flushed so each frame leaves at once, also through an SslStream.
        stream.Flush();
    }
}
