/*
 * Tallies file extensions into picture, music, document and other counts, then picks a folder
 * style. The style starts from the path and is then overridden when pictures or music make up more
 * than half of the tallied files. The caller passes each file's extension to addExtension before
 * asking getFolderStyle. Videos are counted as pictures, and the document count only adds to the
 * total.
 */
using System;

namespace WPFExplorer
{
    public class FolderStyleDetector
    {
        int pictures = 0;
        int musics = 0;
        int documents = 0;
        int other = 0;
        public void addExtension(string ext)
        {
            // Strips leading dots and lowercases, so ".JPG" and "jpg" both reach the category
            // checks as "jpg".
            ext = ext.TrimStart('.').ToLower();
            if (FSFile.extIsImage(ext))
            {
                pictures++;
            }
            else if (FSFile.extIsVideo(ext))
            {
                pictures++;
            }
            else if (FSFile.extIsMusic(ext))
            {
                musics++;
            }
            else if (FSFile.extIsDocument(ext))
            {
                documents++;
            }
            else
            {
                other++;
            }
        }

        public FolderStyle getFolderStyle(string sPath)
        {
            FolderStyle style = FolderStyle.Standard;

            if (sPath.StartsWith(FSNavigator.pathMyDocuments) || sPath.StartsWith(FSNavigator.pathPublicDocuments))
                style = FolderStyle.Documents;
            else if (sPath.StartsWith(FSNavigator.pathMyPictures) || sPath.StartsWith(FSNavigator.pathPublicPictures))
                style = FolderStyle.Pictures;
            else if (sPath.StartsWith(FSNavigator.pathMyMusic) || sPath.StartsWith(FSNavigator.pathPublicMusic))
                style = FolderStyle.Music;
            else if (sPath.StartsWith(FSNavigator.pathMyVideos) || sPath.StartsWith(FSNavigator.pathPublicVideos))
                style = FolderStyle.Pictures;

            // With no extensions added, sum is 0 and each ratio is 0/0 = NaN, which fails both >
            // 0.5 tests, so the path-based style stands. Example: 6 pictures out of 10 gives 0.6
            // and forces Pictures whatever the path said.
            int sum = pictures + musics + documents + other;
            if ((float)pictures / sum > 0.5f)
                style = FolderStyle.Pictures;
            else if ((float)musics / sum > 0.5f)
                style = FolderStyle.Music;


            return style;
        }
    }
}
