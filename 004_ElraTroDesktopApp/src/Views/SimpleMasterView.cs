#pragma warning disable CS0108, CS0114
namespace ElraTro.Desktop.App.Views {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Diagnostics;
    using Avalonia.Media;
    using ElraTro.Desktop.App.Controls;
    
    
    /// <summary>
    /// Code-behind for the view in SimpleMasterView.axaml; the grid field is filled from that
    /// markup's name scope, so renaming x:Name there without renaming here leaves
    /// SimpleMasterViewGrid1 null.
    /// </summary>
    public class SimpleMasterView : UserControl {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.1.3.0")]
        internal ErpGrid SimpleMasterViewGrid1;
        
        public SimpleMasterView() {
            // Passing true loads the XAML before the name lookup; without it the grid field stays
            // null.
            InitializeComponent(true);
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.1.3.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        public void InitializeComponent(bool loadXaml = true) {
            if (loadXaml) {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
            var nameScope = this.FindNameScope();
            this.SimpleMasterViewGrid1 = default!;
            this.SimpleMasterViewGrid1 = nameScope?.Find<global::ElraTro.Desktop.App.Controls.ErpGrid>("SimpleMasterViewGrid1")!;;
        }
    }
}
