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
    
    
    /// <summary>
    ///     CommandCtrl_Else
    /// </summary>
    public partial class CommandCtrl_Else : DravaLix.PkgTextEdit.CommandCtrl, System.Windows.Markup.IComponentConnector {
        
        #line 7 "..\..\..\SourceTextEdit\CommandCtrl_Else.xaml"
        internal System.Windows.Controls.GroupBox MyDescriptionGroupBox;
        
        #line default
        #line hidden
        
        #line 8 "..\..\..\SourceTextEdit\CommandCtrl_Else.xaml"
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
            System.Uri resourceLocater = new System.Uri("/DravaLix;component/pkgtextedit/commandctrl_else.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\SourceTextEdit\CommandCtrl_Else.xaml"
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
            this.MyDescriptionGroupBox = ((System.Windows.Controls.GroupBox)(target));
            return;
            case 2:
            this.MyDescription = ((System.Windows.Controls.TextBox)(target));
            
            #line 8 "..\..\..\SourceTextEdit\CommandCtrl_Else.xaml"
            this.MyDescription.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.MyDescription_TextChanged);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}
