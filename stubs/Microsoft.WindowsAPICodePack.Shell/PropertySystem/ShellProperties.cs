// Stand-in replacement for the Windows API Code Pack's Shell library, written from its callers in
// 003_WPFExplorer: the few shell properties it reads, from TagLibSharp, version resources, image
// decoders and the .lnk file format.
using System;
using System.Diagnostics;

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    public struct PropertyKey
    {
        internal readonly string CanonicalName;

        internal PropertyKey(string canonicalName)
        {
            CanonicalName = canonicalName;
        }
    }

    public interface IShellProperty
    {
        object ValueAsObject { get; }
    }

    /// <summary>
    /// A value read when the property was asked for; null where the file has no such value.
    /// </summary>
    public class ShellProperty<T> : IShellProperty
    {
        internal ShellProperty(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public object ValueAsObject
        {
            get { return Value; }
        }
    }

    public class ShellProperties
    {
        private readonly ShellObject owner;

        internal ShellProperties(ShellObject owner)
        {
            this.owner = owner;
        }

        public PropertySystem System { get; } = new PropertySystem();

        public IShellProperty GetProperty(PropertyKey key)
        {
            return new ShellProperty<object>(Read(key.CanonicalName));
        }

        public ShellProperty<T> GetProperty<T>(PropertyKey key)
        {
            return new ShellProperty<T>((T)Read(key.CanonicalName));
        }

        private object Read(string name)
        {
            switch (name)
            {
                case "System.FileDescription":
                    return NullIfEmpty(FileVersionInfo.GetVersionInfo(owner.FilePath).FileDescription);
                case "System.Link.TargetParsingPath":
                    return ShellLinkFile.ReadTarget(owner.FilePath);
            }
            TagLib.File tags = owner.Tags;
            switch (name)
            {
                case "System.Title":
                    return tags == null ? null : NullIfEmpty(tags.Tag.Title);
                case "System.Music.AlbumArtist":
                    return tags == null ? null : NullIfEmpty(tags.Tag.FirstAlbumArtist);
                case "System.Video.FrameWidth":
                    return tags == null || tags.Properties.VideoWidth == 0 ? null : (object)(uint)tags.Properties.VideoWidth;
                case "System.Video.FrameHeight":
                    return tags == null || tags.Properties.VideoHeight == 0 ? null : (object)(uint)tags.Properties.VideoHeight;
                case "System.Image.Dimensions":
                    // Formats TagLibSharp gives no size for are measured by the image decoders.
                    if (tags != null && tags.Properties.PhotoWidth > 0)
                        return tags.Properties.PhotoWidth + " x " + tags.Properties.PhotoHeight;
                    try
                    {
                        return ShellThumbnail.Dimensions(owner.FilePath);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
            }
            throw new ArgumentException("Unknown property: " + name);
        }

        private static string NullIfEmpty(string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }
    }
}
