// Stand-in for the Navisworks host (a CAD review program that can't be had here): the plug-in
// types that the add-in derives from and is marked with. Nothing here loads plug-ins; the host's
// part (the example, the tests) creates the add-in and calls Execute itself.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    public enum AddInLocation
    {
        AddIn
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId)
        {
            Name = name;
            DeveloperId = developerId;
        }

        public string Name { get; private set; }

        public string DeveloperId { get; private set; }

        public string ToolTip { get; set; }

        public string DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddInPluginAttribute : Attribute
    {
        public AddInPluginAttribute(AddInLocation location)
        {
            Location = location;
        }

        public AddInLocation Location { get; private set; }

        public bool LoadForCanExecute { get; set; }

        public string LargeIcon { get; set; }
    }

    public abstract class AddInPlugin
    {
        public abstract int Execute(params string[] parameters);
    }
}
