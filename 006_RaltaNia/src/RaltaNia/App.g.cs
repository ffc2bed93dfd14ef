#pragma warning disable 1591

namespace RaltaNia {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        
        
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            
            #line 1 "..\..\..\General\App.xaml"
            this.Startup += new System.Windows.StartupEventHandler(this.OnAppStartup);
            
            #line default
            #line hidden
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main() {
            System.Windows.SplashScreen splashScreen = new System.Windows.SplashScreen("resources/splash.jpg");
            splashScreen.Show(true);
            RaltaNia.App app = new RaltaNia.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

#pragma warning restore 1591
