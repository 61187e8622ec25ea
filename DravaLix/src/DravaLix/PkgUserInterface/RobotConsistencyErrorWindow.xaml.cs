/*
 * Ribbon-styled dialog that shows a robot's name, type and gripper beside a program's name, type
 * and gripper, together with the program file's path relative to the data directory's Programs
 * folder. Every setter stores its value, shows it in its text block and recolors all three pairs,
 * so the values can be set in any order. Matching pairs use the ribbon accent brush and differing
 * pairs use red. The Yes and No buttons close the dialog by setting DialogResult.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DravaLix.PkgUserInterface
{
   public partial class RobotConsistencyErrorWindow : Fluent.RibbonWindow
   {
      /// <summary>
      /// The == comparison is ordinal string equality, so any difference in case or whitespace
      /// counts as a mismatch, and two unset (null) values count as a match.
      /// </summary>
      private void UpdateColors()
      {
         if (m_Robot_Name == m_Program_Name)
         {
            // A resource reference, unlike a fixed brush, follows theme changes of the accent
            // brush and replaces any red set earlier.
            Robot_Name.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            Program_Name.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
         }
         else
         {
            Robot_Name.Foreground = Brushes.Red;
            Program_Name.Foreground = Brushes.Red;
         }
         if(m_Robot_Type == m_Program_Type)
         {
            Robot_Type.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            Program_Type.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
         }
         else
         {
            Robot_Type.Foreground = Brushes.Red;
            Program_Type.Foreground = Brushes.Red;
         }
         if(Gripper_Robot == Gripper_Program)
         {
            Robot_Gripper.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            Program_Gripper.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
         }
         else
         {
            Robot_Gripper.Foreground = Brushes.Red;
            Program_Gripper.Foreground = Brushes.Red;
         }
      }

      public string Name_Robot
      {
         set 
         {
            m_Robot_Name = value;
            Robot_Name.Text = value;
            UpdateColors();
         }
         get{ return m_Robot_Name; }
      }
      public string Type_Robot
      {
         set 
         {
            m_Robot_Type = value;
            Robot_Type.Text = value;
            UpdateColors();
         }
         get{ return m_Robot_Type; }
      }
      public string Gripper_Robot
      {
         set 
         {
            m_Robot_Gripper = value;
            Robot_Gripper.Text = value;
            UpdateColors();
         }
         get{ return m_Robot_Gripper; }
      }
      public string Name_Program
      {
         set 
         {
            m_Program_Name = value;
            Program_Name.Text = value;
            UpdateColors();
         }
         get{ return m_Program_Name; }
      }
      public string Type_Program
      {
         set 
         {
            m_Program_Type = value;
            Program_Type.Text = value;
            UpdateColors();
         }
         get{ return m_Program_Type; }
      }
      public string Gripper_Program
      {
         set 
         {
            m_Program_Gripper = value;
            Program_Gripper.Text = value;
            UpdateColors();
         }
         get{ return m_Program_Gripper; }
      }
      public string Filename
      {
         set
         {
            m_Filename = value;
            string path_prefix = Path.Combine(DataTypes.Blackboard.Instance.DataDirectory, "Programs");
            // Assumes value starts with the Programs path; the +1 skips the separator after it, so
            // "<data>\Programs\Line\a.prg" shows as "Line\a.prg".
            ProgramFilename.Text = value.Substring(path_prefix.Length+1);
         }
         get { return m_Filename; }
      }

      private string m_Robot_Name;
      private string m_Robot_Type;
      private string m_Robot_Gripper;
      private string m_Program_Name;
      private string m_Program_Type;
      private string m_Program_Gripper;
      private string m_Filename;

      public RobotConsistencyErrorWindow()
      {
         InitializeComponent();
      }

      /// <summary>
      /// Yes closes with false and No closes with true, so a false result means Yes was pressed.
      /// </summary>
      private void YesButton_Click(object sender, RoutedEventArgs e)
      {
         DialogResult = false;
      }

      private void NoButton_Click(object sender, RoutedEventArgs e)
      {
         DialogResult = true;
      }
   }
}
