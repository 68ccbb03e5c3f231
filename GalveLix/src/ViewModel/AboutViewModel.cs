/*
 * Reads the running assembly's name and version once, in the constructor, and exposes them as
 * read-only text for binding.
 */
using System.Reflection;
using Ixbelio.Framework;

namespace GalveLix.ViewModel
{
    /// <summary>
    /// The program's name and version.
    /// </summary>
    public class AboutViewModel : WindowViewModel
    {
        public AboutViewModel()
        {
            var assembly = Assembly.GetExecutingAssembly().GetName();
            this.Name = "About GalveLix";
            this.ProgramName = assembly.Name;
            this.Version = assembly.Version.ToString();
        }

        public string ProgramName { get; private set; }

        public string Version { get; private set; }
    }
}
