using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Generic;
using Sellevan.Core.IO;

namespace BaseComponent
{
    /// <summary>
    /// This utility class helps to read resource files and output them to
    /// a specified file. This addresses the special characters Replace() methods
    /// character replacement difficulties especially with large files containing special characters
    ///
    /// Example Resource File Prefix
    ///	<EmbeddedResource Include="Resources\URLEncodedWordPressWindowsSolutionsCheatSheet.txt" />
    /// Example Resource File Prefix
    ///	HostBuilderConsoleApp.Resources.URLEncodedWordPressWindowsSolutionsCheatSheet.txt
    /// </summary>
    public class EmbeddedResources
    {
        /// <summary>
        /// Generic method to write a text based resource (html, xml, csv etc.) to a file. Note that this
        /// method only works with files in the root and is useful for converting numerous non-reserved characters
        /// or special characters (like for HTML) into files ready to be opened by a program.
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="resourceDirectory">The resource directory without starting or ending periods</param>
        /// <param name="fileName"></param>
        /// <param name="outputDir"></param>
        public static void ExtractEmbeddedResource(Assembly assembly, string resourceDirectory, string fileName, string outputDir)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceDirectory + "." + fileName))
            {
                if (stream != null)
                {
                    using (FileStream fileStream =
                        new FileStream(Path.Combine(outputDir, fileName), FileMode.Create))
                    {
                        for (int i = 0; i < stream.Length; i++)
                        {
                            fileStream.WriteByte((byte) stream.ReadByte());
                        }
                        fileStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Specialized method to extract a directory, subdirectory and any nested directories from the resource directory
        ///
        /// Extracts embedded resources using a directory and files reference - this can be used for a zip
        /// that is set to BuildAction: Embedded Resource. To see the folder in your Solution Explorer, toggle the
        /// Show All Files (folder icon near top of Solution Explorer)
        ///
        /// Example: Resource File Prefix
        ///  <EmbeddedResource Include="Resources\URLEncodedWordPressWindowsSolutionsCheatSheet.zip" />
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="resourceDirectory">The embedded resource directory to extract - subdirectories or files AND nested resource directories are extracted</param>
        /// <param name="outputDir">The end directory where the directory's structure is recreated</param>
        public static void ExtractEmbeddedResource(Assembly assembly, string resourceDirectory, string outputDir)
        {
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                if (resource.StartsWith(resourceDirectory))
                {
                    string trimmedResource = resource.Substring(resourceDirectory.Length+1);
                    if (trimmedResource.StartsWith("/"))
                    {
                        trimmedResource = trimmedResource.Remove(0, 1);
                        Directory.CreateDirectory(Path.Combine(outputDir, trimmedResource));
                    }
                    else
                    {
                        using (Stream stream = assembly.GetManifestResourceStream(resource))
                        {
                            if (stream != null)
                            {
                                using (FileStream fileStream =
                                    new FileStream(Path.Combine(outputDir, trimmedResource), FileMode.Create))
                                {
                                    for (int i = 0; i < stream.Length; i++)
                                    {
                                        fileStream.WriteByte((byte) stream.ReadByte());
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 	Extracts all embedded resources to an output directory
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="resourceDirectory">The embedded resource directory to extract - subdirectories or files AND nested resource directories are extracted</param>
        /// <param name="outputDir">The output directory containing all the embedded contents</param>
        public static void ExtractAllEmbeddedResources(Assembly assembly, string resourceDirectory, string outputDir)
        {
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                if (resource.StartsWith(resourceDirectory))
                {
                    string trimmedResource = resource.Substring(resourceDirectory.Length + 1);

                    string filePath = Path.Combine(outputDir, ConvertResourcePathToFilePath(trimmedResource));

                    // Create the directory 
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                    // Special handling for empty directories which are represented as resources ending with '/'
                    if (resource.EndsWith("/"))
                    {
                        Directory.CreateDirectory(filePath);
                        continue;
                    }

                    using (Stream stream = assembly.GetManifestResourceStream(resource))
                    {
                        if (stream != null)
                        {
                            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                            {
                                stream.CopyTo(fileStream);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 	Extracts all embedded resources (in this case a zip) to an output directory
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="resourceFile">The embedded resource file to extract - nested and their files and subdirectories are extracted</param>
        /// <param name="outputDir">The output directory containing all the embedded contents</param>
        public static void ExtractZipEmbeddedResource(Assembly assembly, string resourceFile, string outputDir)
        {
            using (ZipArchive zip = new ZipArchive(assembly.GetManifestResourceStream(resourceFile)))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string filePath = Path.Combine(outputDir, entry.FullName);

                    // Special handling for empty directories which are represented as resources ending with '/'
                    if (entry.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(filePath);
                        continue;
                    }

                    // A zip may hold files in folders that have no entry of their own
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                    // Check if the file already exists and delete it if so
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    using (Stream stream = entry.Open())
                    {
                        using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                        {
                            stream.CopyTo(fileStream);
                        }
                    }
                }
            }
        }

        public static string ConvertResourcePathToFilePath(string resourcePath)
        {
            var parts = resourcePath.Split('.');
            var extension = parts[parts.Length - 1];
            var fileName = string.Join(".", parts, 0, parts.Length - 1);
            return fileName.Replace(".", Path.DirectorySeparatorChar.ToString()) + "." + extension;
        }

        /// <summary>
        /// Generic method to write a text based resource (html, xml, csv etc.) to a file. Note that this
        /// method only works with files in the root and is useful for converting numerous non-reserved characters
        /// or special characters (like for HTML) into files ready to be opened by a program.
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="resourceDirectory">The resource directory without starting or ending periods</param>
        /// <param name="files">List of files to extract</param>
        /// <param name="outputDir">Embedded content output directory</param>
        public static void ExtractEmbeddedResource(Assembly assembly, string resourceDirectory, List<string> files, string outputDir)
        {
            try
            {
                foreach (string fileName in files)
                {

                    using (Stream stream = assembly.GetManifestResourceStream(resourceDirectory + "." + fileName))
                    {
                        if (stream != null)
                        {
                            using (FileStream fileStream =
                                   new FileStream(Path.Combine(outputDir, fileName), FileMode.Create))
                            {
                                for (int i = 0; i < stream.Length; i++)
                                {
                                    fileStream.WriteByte((byte)stream.ReadByte());
                                }

                                fileStream.Close();
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Extracts an embedded JSON resource into its object of type T.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="assembly"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        public static T ConvertJson<T>(Assembly assembly, string file)
            where T : class, new()
        {
            using (Stream stream = assembly.GetManifestResourceStream(file))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
            }
        }
    }
}
