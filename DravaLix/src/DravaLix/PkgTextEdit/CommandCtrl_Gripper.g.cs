namespace DravaLix.PkgTextEdit {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using Xceed.Wpf.Toolkit;
    
    
    /// <summary>
    ///     CommandCtrl_Gripper
    /// </summary>
    public partial class CommandCtrl_Gripper : DravaLix.PkgTextEdit.CommandCtrl, System.Windows.Markup.IComponentConnector {
        
        #line 7 "..\..\..\SourceTextEdit\CommandCtrl_Gripper.xaml"
        internal System.Windows.Controls.GroupBox MyParametersGroupBox;
        
        #line default
        #line hidden
        
        #line 8 "..\..\..\SourceTextEdit\CommandCtrl_Gripper.xaml"
        internal Xceed.Wpf.Toolkit.IntegerUpDown MyAperture;
        
        #line default
        #line hidden
        
        #line 10 "..\..\..\SourceTextEdit\CommandCtrl_Gripper.xaml"
        internal System.Windows.Controls.GroupBox MyDescriptionGroupBox;
        
        #line default
        #line hidden
        
        #line 11 "..\..\..\SourceTextEdit\CommandCtrl_Gripper.xaml"
        internal System.Windows.Controls.TextBox MyDescription;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/DravaLix;component/pkgtextedit/commandctrl_gripper.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\SourceTextEdit\CommandCtrl_Gripper.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.MyParametersGroupBox = ((System.Windows.Controls.GroupBox)(target));
            return;
            case 2:
            this.MyAperture = ((Xceed.Wpf.Toolkit.IntegerUpDown)(target));
            
            #line 8 "..\..\..\SourceTextEdit\CommandCtrl_Gripper.xaml"
            this.MyAperture.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<object>(this.MyAperture_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 3:
            this.MyDescriptionGroupBox = ((System.Windows.Controls.GroupBox)(target));
            return;
            case 4:
            this.MyDescription = ((System.Windows.Controls.TextBox)(target));
            
            #line 11 "..\..\..\SourceTextEdit\CommandCtrl_Gripper.xaml"
            this.MyDescription.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.MyDescription_TextChanged);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}
