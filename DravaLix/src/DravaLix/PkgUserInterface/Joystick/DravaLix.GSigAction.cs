/*
 * Maps a joystick button to a numbered global signal. The action only acts when an active robot
 * exists. Toggle, SetHigh and SetLow change the signal on press only. HoldHigh and HoldLow drive
 * the signal on press and drive it the other way on release. The signal number and mode are read
 * from and written to an XML element named GSig.
 */
using DataTypes;
using Kinematic;
using System;
using System.Xml;

namespace DravaLix.PkgUserInterface.Joystick
{
    class GSigAction : JoystickAction
    {
        /// <summary>
        /// Defaults to Toggle, the first enum member, unless it is set by the two-argument
        /// constructor or by FromXml.
        /// </summary>
        private Change Mode;
        public enum Change
        {
            Toggle,
            SetHigh,
            SetLow,
            HoldHigh,
            HoldLow
        }

        public override string XmlName { get { return "GSig"; } }

        /// <summary>
        /// Starts at -1 when the parameterless constructor is used. FromXml replaces it even when
        /// parsing fails.
        /// </summary>
        private int Number = -1;
        public GSigAction()
        {
        }

        public GSigAction(Change mode, int number)
        {
            Mode = mode;
            Number = number;
        }

        /// <summary>
        /// Matches case-insensitively by lowercasing, and treats null as empty. Any unknown text
        /// falls back to Toggle, so "HOLDHIGH" gives HoldHigh and "blink" gives Toggle. The enum
        /// names written by ToXml parse back to the same mode.
        /// </summary>
        private Change ParseChange(string str)
        {
            if (str == null)
                str = "";

            switch (str.ToLower())
            {
                case "toggle":
                    return Change.Toggle;
                case "sethigh":
                    return Change.SetHigh;
                case "setlow":
                    return Change.SetLow;
                case "holdhigh":
                    return Change.HoldHigh;
                case "holdlow":
                    return Change.HoldLow;
            }
            return Change.Toggle;
        }
        protected override void OnPressed()
        {
            // Without an active robot the press is ignored and the signal keeps its current state.
            if (KinematicsManager.Instance.GetActiveRobot() == null)
                return;
            switch (Mode)
            {
                case Change.Toggle:
                    // Reads the current state and writes its negation, so a low signal goes high
                    // and a high one goes low.
                    GlobalSignalsSingleton.Instance.SetSignalState(Number, !GlobalSignalsSingleton.Instance.GetSignalState(Number));
                    break;
                case Change.SetHigh:
                    GlobalSignalsSingleton.Instance.SetSignalState(Number, true);
                    break;
                case Change.SetLow:
                    GlobalSignalsSingleton.Instance.SetSignalState(Number, false);
                    break;
                case Change.HoldHigh:
                    GlobalSignalsSingleton.Instance.SetSignalState(Number, true);
                    break;
                case Change.HoldLow:
                    GlobalSignalsSingleton.Instance.SetSignalState(Number, false);
                    break;
            }
        }
        protected override void OnReleased()
        {
            // If the active robot is gone by release time, a HoldHigh or HoldLow signal keeps the
            // value set on press.
            if (KinematicsManager.Instance.GetActiveRobot() == null)
                return;
            switch (Mode)
            {
                case Change.HoldHigh:
                    GlobalSignalsSingleton.Instance.SetSignalState(Number, false);
                    break;
                case Change.HoldLow:
                    GlobalSignalsSingleton.Instance.SetSignalState(Number, true);
                    break;
            }
        }

        public override void FromXml(XmlElement element)
        {
            // When Num is missing or not numeric, TryParse fails and sets Number to 0, not -1.
            int.TryParse(element.Attributes["Num"]?.Value, out Number);
            Mode = ParseChange(element.Attributes["Mode"]?.Value);
        }

        public override void ToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString("Num", Number.ToString());
            writer.WriteAttributeString("Mode", Mode.ToString());
            writer.WriteEndElement();
        }
    }
}
