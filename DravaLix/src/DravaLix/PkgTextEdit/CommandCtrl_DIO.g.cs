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
    ///     CommandCtrl_DIO
    /// </summary>
    public partial class CommandCtrl_DIO : DravaLix.PkgTextEdit.CommandCtrl, System.Windows.Markup.IComponentConnector {
        
        #line 7 "..\..\..\SourceTextEdit\CommandCtrl_DIO.xaml"
        internal System.Windows.Controls.GroupBox MyParametersGroupBox;
        
        #line default
        #line hidden
        
        #line 8 "..\..\..\SourceTextEdit\CommandCtrl_DIO.xaml"
        internal System.Windows.Controls.ComboBox MyTypeComboBox;
        
        #line default
        #line hidden
        
        #line 9 "..\..\..\SourceTextEdit\CommandCtrl_DIO.xaml"
        internal Xceed.Wpf.Toolkit.IntegerUpDown MyChannelNumericUpDown;
        
        #line default
        #line hidden
        
        #line 10 "..\..\..\SourceTextEdit\CommandCtrl_DIO.xaml"
        internal System.Windows.Controls.ComboBox MyStateComboBox;
        
        #line default
        #line hidden
        
        #line 12 "..\..\..\SourceTextEdit\CommandCtrl_DIO.xaml"
        internal System.Windows.Controls.GroupBox MyDescriptionGroupBox;
        
        #line default
        #line hidden
        
        #line 13 "..\..\..\SourceTextEdit\CommandCtrl_DIO.xaml"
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
            System.Uri resourceLocater = new System.Uri("/DravaLix;component/pkgtextedit/commandctrl_dio.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\SourceTextEdit\CommandCtrl_DIO.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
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
            this.MyTypeComboBox = ((System.Windows.Controls.ComboBox)(target));
            
            #line 8 "..\..\..\SourceTextEdit\CommandCtrl_DIO.xaml"
            this.MyTypeComboBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.MyTypeComboBox_SelectionChanged);
            
            #line default
            #line hidden
            return;
            case 3:
            this.MyChannelNumericUpDown = ((Xceed.Wpf.Toolkit.IntegerUpDown)(target));
            
            #line 9 "..\..\..\SourceTextEdit\CommandCtrl_DIO.xaml"
            this.MyChannelNumericUpDown.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<object>(this.MyChannelNumericUpDown_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 4:
            this.MyStateComboBox = ((System.Windows.Controls.ComboBox)(target));
            
            #line 10 "..\..\..\SourceTextEdit\CommandCtrl_DIO.xaml"
            this.MyStateComboBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.MyStateComboBox_SelectionChanged);
            
            #line default
            #line hidden
            return;
            case 5:
            this.MyDescriptionGroupBox = ((System.Windows.Controls.GroupBox)(target));
            return;
            case 6:
            this.MyDescription = ((System.Windows.Controls.TextBox)(target));
            
            #line 13 "..\..\..\SourceTextEdit\CommandCtrl_DIO.xaml"
            this.MyDescription.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.MyDescription_TextChanged);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}
