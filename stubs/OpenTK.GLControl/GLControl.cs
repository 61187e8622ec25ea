// Compile-only stand-in for OpenTK.GLControl (assembly OpenTK.GLControl), the Windows Forms control that hosts
// an OpenGL context. It derives from UserControl and carries only the members DravaLix uses; it creates no GL
// context, so nothing is rendered through it.
using System.Windows.Forms;
using OpenTK.Graphics;

namespace OpenTK
{
    /// <summary>Windows Forms control with an OpenGL context (stand-in: a plain user control).</summary>
    public class GLControl : UserControl
    {
        public GLControl(GraphicsMode mode, int major, int minor, GraphicsContextFlags flags)
        {
        }

        /// <summary>Makes the control's context current on the calling thread (no context here).</summary>
        public void MakeCurrent() { }

        /// <summary>Shows the back buffer (no context here).</summary>
        public void SwapBuffers() { }
    }
}
