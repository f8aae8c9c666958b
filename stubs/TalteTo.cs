// Stand-in for the TalteTo app, which can't be had here: a window that shows its version.
// stubs/feed builds it and packs it into the feed's .7z.
using System;
using System.Reflection;
using System.Windows.Forms;

static class TalteTo
{
    [STAThread]
    static void Main()
    {
        var attr = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(
            typeof(TalteTo).Assembly, typeof(AssemblyInformationalVersionAttribute));
        string version = attr == null ? "?" : attr.InformationalVersion;
        var form = new Form { Text = "TalteTo " + version, Width = 360, Height = 160 };
        form.Controls.Add(new Label { Text = "TalteTo " + version + " (stand-in)", Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
        Application.Run(form);
    }
}
