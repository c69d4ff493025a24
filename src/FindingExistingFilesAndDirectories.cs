using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO.IsolatedStorage;
using System.IO;
using System.Windows.Resources;

/// <summary>
/// Lists isolated storage directories recursively, because GetDirectoryNames returns only one
/// level.
/// </summary>
public class FindingExistingFilesAndDirectories
{
    public FindingExistingFilesAndDirectories()
    {
        
    }

    public static List<String> GetAllDirectories(String pattern, IsolatedStorageFile storeFile)
    {
        //First find directories of the next leve
        String dirName = System.IO.Path.GetDirectoryName(pattern);
        // Top-level patterns have no directory part, so no separator is added.
        if (dirName != "")
        {
            dirName = dirName + "/";
        }
        List<String> dirs = new List<String>(storeFile.GetDirectoryNames(pattern));

        int count = dirs.Count;
        //Find sub directories of each level directory
        for (int i = 0, n = count; i < n; i++)
        {
            String dir = dirs[i] + "/";
            //Go deeper to find sub directories
            List<String> subdir = GetAllDirectories(dirName + dir + "*", storeFile);
            // Add prefix name of dir into sub directories which is found through isolated storage
            for (int j = 0; j < subdir.Count; j++)
                subdir[j] = dir + subdir[j];
            // Add all sub directories into dirs
            dirs.InsertRange(i + 1, subdir);
            // The inserted subdirectories are already fully expanded. Skipping them and extending
            // the bound keeps them from being walked again while the loop still reaches the next
            // original entry.
            i += subdir.Count;
            n += subdir.Count;
        }
        // Returned all directories and their sub directories
        return dirs;
    }

    //This method does not use directly. 
    public static List<String> GetAllFiles(String pattern, IsolatedStorageFile storeFile)
    {
        String fName = System.IO.Path.GetFileName(pattern);
        // The directories found are relative to the pattern's own directory.
        String dirName = System.IO.Path.GetDirectoryName(pattern);
        if (dirName != "")
        {
            dirName = dirName + "/";
        }
        List<String> fNames = new List<String>(storeFile.GetFileNames(pattern));
        // Every subdirectory is searched, whatever the file pattern.
        foreach (String sdir in GetAllDirectories(dirName + "*",storeFile))
            foreach (String filename in storeFile.GetFileNames(dirName + sdir + "/" + fName))
                fNames.Add(sdir + "/" + filename);

        return fNames;
    }
}
