// Stands in for Intel.RealSense (the .NET wrapper Intel.RealSense.dll of librealsense2): a plain
// "no device" stand-in. No camera is ever found, so Pipeline.Start fails with the error the real
// library gives when nothing is connected ("No device connected"); the frame types exist only for
// the code that would process frames. Only the members the program uses are here.
using System;

namespace Intel.RealSense
{
    public enum Stream
    {
        Depth = 1,
        Color = 2
    }

    public enum Format
    {
        Rgb8 = 5
    }

    public class Config
    {
        public void EnableStream(Stream stream, int width, int height)
        {
        }

        public void EnableStream(Stream stream, Format format)
        {
        }
    }

    public class Pipeline
    {
        public void Start(Config cfg)
        {
            throw new Exception("No device connected");
        }

        public void Stop()
        {
        }

        public FrameSet WaitForFrames(uint timeout_ms)
        {
            throw new Exception("Frame didn't arrive within " + timeout_ms);
        }
    }

    public class Frame : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class VideoFrame : Frame
    {
        public int Width { get; protected set; }
        public int Height { get; protected set; }

        public void CopyTo<T>(T[] array)
        {
        }
    }

    public class DepthFrame : VideoFrame
    {
    }

    public class FrameSet : Frame
    {
        public DepthFrame DepthFrame { get { return null; } }
    }

    public class Points : Frame
    {
        public int Count { get { return 0; } }

        public void CopyVertices<T>(T[] array)
        {
        }
    }

    public class PointCloud
    {
        public Points Calculate(Frame original)
        {
            return new Points();
        }
    }

    public static class Math
    {
        public struct Vertex
        {
            public float x;
            public float y;
            public float z;
        }
    }
}
