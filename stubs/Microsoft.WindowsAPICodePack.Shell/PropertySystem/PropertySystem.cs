// Stand-in replacement for the Windows API Code Pack's Shell library, written from its callers in
// 003_WPFExplorer: the keys of the shell properties it reads, by their Windows canonical names.
namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    public class PropertySystemEntry
    {
        internal PropertySystemEntry(string canonicalName)
        {
            // The key here holds only the canonical name, unlike the Code Pack's PropertyKey,
            // which is a format GUID with a property id.
            PropertyKey = new PropertyKey(canonicalName);
        }

        public PropertyKey PropertyKey { get; }
    }

    public class PropertySystem
    {
        public PropertySystemEntry Title { get; } = new PropertySystemEntry("System.Title");
        public PropertySystemFileDescription FileDescription { get; } = new PropertySystemFileDescription();
        public PropertySystemVideo Video { get; } = new PropertySystemVideo();
        public PropertySystemImage Image { get; } = new PropertySystemImage();
        public PropertySystemMusic Music { get; } = new PropertySystemMusic();
        public PropertySystemLink Link { get; } = new PropertySystemLink();
    }

    public class PropertySystemFileDescription
    {
        public PropertySystemEntry Description { get; } = new PropertySystemEntry("System.FileDescription");
    }

    public class PropertySystemVideo
    {
        public PropertySystemEntry FrameWidth { get; } = new PropertySystemEntry("System.Video.FrameWidth");
        public PropertySystemEntry FrameHeight { get; } = new PropertySystemEntry("System.Video.FrameHeight");
    }

    public class PropertySystemImage
    {
        public PropertySystemEntry Dimensions { get; } = new PropertySystemEntry("System.Image.Dimensions");
    }

    public class PropertySystemMusic
    {
        public PropertySystemEntry AlbumArtist { get; } = new PropertySystemEntry("System.Music.AlbumArtist");
    }

    public class PropertySystemLink
    {
        public PropertySystemEntry TargetParsingPath { get; } = new PropertySystemEntry("System.Link.TargetParsingPath");
    }
}
