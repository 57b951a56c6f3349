using System.ComponentModel;
using System.Configuration.Install;

namespace WindowsService1
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// Designer code installs EvdaraService under LocalSystem, starting automatically with
        /// Windows.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
