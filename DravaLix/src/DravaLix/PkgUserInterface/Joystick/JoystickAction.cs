using System.Xml;

namespace DravaLix.PkgUserInterface.Joystick
{
    /// <summary>
    /// Action bound to a gamepad button: runs on press (and release), and is stored in XML as one
    /// element named XmlName.
    /// </summary>
    abstract class JoystickAction
    {
        /// <summary>Name of the XML element that stores this action.</summary>
        public abstract string XmlName { get; }

        /// <summary>Runs when the button is pressed.</summary>
        protected abstract void OnPressed();

        /// <summary>Runs when the button is released; most actions do nothing then.</summary>
        protected virtual void OnReleased()
        {
        }

        /// <summary>Reads the action's settings from its XML element.</summary>
        public abstract void FromXml(XmlElement element);

        /// <summary>Writes the action as its XML element.</summary>
        public abstract void ToXml(XmlTextWriter writer);
    }
}
