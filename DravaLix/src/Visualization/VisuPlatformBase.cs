/*
 * Supplies a base class whose virtual Init and UpdateGraphics have empty bodies, so calling them
 * does nothing until a derived class overrides them.
 */
using OpenTK;
using OpenTK.Graphics.OpenGL4;
using DataTypes;
using System.Windows;

namespace Visualization
{
    public class VisuPlatformBase
    {
        

        #region Public members

        public VisuPlatformBase()
        {
        }

        ~VisuPlatformBase()
        {
          
        }

        #endregion

        #region Public methods

        public virtual void Init(string path)
        {

        }

        public virtual void UpdateGraphics(RobotState pos)
        {

        }
        #endregion
    }
}
