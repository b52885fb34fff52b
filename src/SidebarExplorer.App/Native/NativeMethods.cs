// The namespace for P/Invoke declarations; the window needs none yet.
namespace SidebarExplorer.App.Native;
