/*
 * Reads the program's document files, which are Open Packaging Convention packages, through
 * System.IO.Packaging. SaveThumbnailAsBmp re-encodes the package's thumbnail part as a bitmap
 * file. ExtractSabFileFromDocument2 copies the first part ending in .sab or .acb to a .sab file
 * under the output path, then follows the assembly-component relationships on the main document
 * part. For each component it recurses, looking for the file in the parent document's folder. Each
 * package is opened read-only with FileShare.None and closed in a finally block, and every failure
 * is swallowed rather than reported.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Windows;

namespace ObnoVio
{
    /// <summary>
    /// This class encapsulates the details of OblaLio's package format.  It can
    /// be used to read OblaLio document files.
    /// </summary>
    internal class SelvaLin
    {
        #region public interface

        //---------------------------------------------------------------------
        public static void SaveThumbnailAsBmp(string docFileName, string bmpFileName)
        {
            // Declared outside the try so the finally block can close the package even when a
            // later step throws.
            Package package = null;

            // A missing file, a missing part or an image GDI+ cannot decode all end in the empty
            // catch, and the method simply returns.
            try
            {
                package = Package.Open(docFileName, FileMode.Open, FileAccess.Read, FileShare.None);
                if (package != null)
                {
                    // Package.GetPart throws when the part does not exist, so a document without a
                    // thumbnail exits through the catch below.
                    PackagePart packagePart = package.GetPart(new Uri(PackagePartPath.DocThumbnail, UriKind.RelativeOrAbsolute));
                    if (packagePart != null)
                    {
                        Stream stream = packagePart.GetStream();
                        if (stream != null)
                        {
                            // GDI+ may read the stream for as long as the image lives, so the
                            // stream is closed only after the image is saved and disposed.
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);

                            if (image != null)
                            {
                                try
                                {
                                    // Saved as a bitmap, whatever the thumbnail's own format.
                                    image.Save(bmpFileName, System.Drawing.Imaging.ImageFormat.Bmp);
                                }
                                finally
                                {
                                    image.Dispose();
                                }
                            }
                            stream.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Closing the package releases the exclusive lock taken by FileShare.None.
                if (package != null)
                {
                    package.Close();
                }
            }
        }

        //---------------------------------------------------------------------
        public static void ExtractSabFileFromDocument2(string fileName, string outPath)
        {
            Package package = null;

            try
            {
                // When the given path does not exist, only its file name is tried against the
                // current working directory, so "C:\models\gear.doc" falls back to "gear.doc".
                if (File.Exists(fileName) == false)
                {
                    // try to open the file in the current directory
                    string name = System.IO.Path.GetFileName(fileName);
                    package = Package.Open(name, FileMode.Open, FileAccess.Read, FileShare.None);
                }
                else
                {
                    package = Package.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.None);
                }

                if (package != null)
                {
                    // Get the sab package part
                    PackagePart packagePart = GetSabPackagePart(package);
                    // A document with no .sab or .acb part stops here, so its assembly components
                    // are not followed.
                    if (packagePart == null)
                    {
                        return;
                    }
                    // outPath is joined without adding a separator, so it must end in one: outPath
                    // "C:\out\" and fileName "C:\in\gear.doc" give "C:\out\gear.sab", even when
                    // the source part was an .acb.
                    string ofilename = outPath;
                    ofilename += Path.GetFileNameWithoutExtension(fileName);
                    ofilename += ".sab";

                    // Copy it to the file
                    if (File.Exists(ofilename) == false)
                    {
                        // An existing output file is left untouched, but the document's dependents
                        // are still processed.
                        CopyPackagePartStreamToFile(packagePart, ofilename);
                    }
                    // Taken from the path as given, so components are looked up beside the
                    // original path rather than the working directory used by the fallback open.
                    string inputPath = Path.GetDirectoryName(fileName);
                    
                    // Runs while this package is still open, since the finally block closes it
                    // only after all dependents return.
                    ExtractDependentSabFiles(package, inputPath, outPath);
                }
            }
            catch (Exception)
            {
                // Inside a recursive call this abandons only that component, so the caller's loop
                // over its other components carries on.
                return;
            }
            finally
            {
                if (package != null)
                {
                    package.Close();
                }
            }
        }

        /// <summary>
        /// Relationship types that are looked up on the main document part;
        /// ExtractDependentSabFiles matches AssemblyComponent.
        /// </summary>
        public static class DocumentRelationshipType
        {
            #region Public Fields

            /// <summary>
            /// Its relationships target another document file, optionally followed by '#' and a
            /// fragment.
            /// </summary>
            public static readonly string AssemblyComponent = "http://www.oblalio.com/relationships/external/assemblyComponent";
            public static readonly string RedlineComponent = "http://www.oblalio.com/relationships/external/redlineComponent";
            public static readonly string DrawingFormat = "http://www.oblalio.com/relationships/external/drawingFormat";

            #endregion Public Fields

        }

        #endregion public interface

        #region helpers

        //---------------------------------------------------------------------
        private static class InternalRelationshipType
        {
            #region Public Fields

            public static readonly string MainDocument = "http://www.oblalio.com/relationships/internal/mainDocument";
            public static readonly string VersionHistory = "http://www.oblalio.com/relationships/internal/versionHistory";
            public static readonly string BodyGeometry = "http://www.oblalio.com/relationships/internal/bodyGeometry";
            public static readonly string SheetImage = "http://www.oblalio.com/relationships/internal/sheetThumbnail";
            public static readonly string BodyFacets = "http://www.oblalio.com/relationships/internal/bodyFacets";
            public static readonly string HiddenLines = "http://www.oblalio.com/relationships/internal/hiddenLines";
            public static readonly string Windows = "http://www.oblalio.com/relationships/internal/windows";
            public static readonly string RenderLists = "http://www.oblalio.com/relationships/internal/renderlists";
            public static readonly string LockBox = "http://www.oblalio.com/relationships/internal/compatibility";
            public static readonly string AppProperties = "http://www.oblalio.com/relationships/internal/appProperties";
            public static readonly string Checksum = "http://www.oblalio.com/relationships/internal/checksum";
            public static readonly string RefImage = "http://www.oblalio.com/relationships/internal/refImage";

            #endregion Public Fields
        }

        //---------------------------------------------------------------------
        private static class PackagePartPath
        {
            #region Public Fields

            /// <summary>
            /// Part URIs are absolute within the package; MainDocument carries the
            /// assembly-component relationships, and DocThumbnail is read by SaveThumbnailAsBmp.
            /// </summary>
            public static readonly string MainDocument = "/OblaLio/document.xml";
            public static readonly string VersionHistory = "/OblaLio/versions.xml";
            public static readonly string BodyGeometryFolder = "/OblaLio/Geometry/";
            /// <summary>
            /// Stored as PNG inside the package and converted to BMP on extraction.
            /// </summary>
            public static readonly string DocThumbnail = "/docProps/thumbnail.png";
            public static readonly string SheetImageFolder = "/OblaLio/Images/";
            public static readonly string BodyFacets = "/OblaLio/Graphics/facets.xaml";
            public static readonly string HiddenLines = "/OblaLio/Graphics/hlr.bin";
            public static readonly string Windows = "/OblaLio/UI/windows.xml";
            public static readonly string RenderLists = "/OblaLio/Graphics/renderlist.xml";
            public static readonly string AppProperties = "/docProps/app.xml";
            public static readonly string Schema = "/OblaLio/Schemas/package.xsd";
            public static readonly string Checksum = "/OblaLio/checksums.bin";
            public static readonly string RefImageFolder = "/OblaLio/Graphics/Images/";

            #endregion Public Fields
        }

        //---------------------------------------------------------------------
        private static void CopyPackagePartStreamToFile(PackagePart packagePart,
            string fileName)
        {
            // An IOException is swallowed, including a CreateNew failure when the target file
            // already exists.
            try
            {
                // Both streams are disposed when the using blocks exit, whether or not the copy
                // succeeds.
                using (Stream partStream = packagePart.GetStream())
                using (FileStream outputStream =
                    new FileStream(fileName, FileMode.CreateNew))
                {
                    CopyStream(partStream, outputStream);
                    outputStream.Close();
                }
            }
            catch (IOException)
            {
                // The file already exists, goto next part
            }
        }

        //---------------------------------------------------------------------
        private static void ExtractDependentSabFiles(Package package, string inputPath, string outPath)
        {
            // Get the main document package part
            PackagePart packagePart =
                package.GetPart(new Uri(PackagePartPath.MainDocument, UriKind.RelativeOrAbsolute));

            // GetPart throws if the main document part is missing, and the exception lands in
            // the caller's catch.
            PackageRelationshipCollection assemblyComponentLinks =
                packagePart.GetRelationshipsByType(DocumentRelationshipType.AssemblyComponent);

            // Each relationship names one component document, which is handled independently of
            // the others.
            foreach (PackageRelationship assemblyComponentLink in assemblyComponentLinks)
            {
                string target = assemblyComponentLink.TargetUri.OriginalString;
                // For example, "sub/bracket.doc#occ3" splits into "sub/bracket.doc" and "occ3",
                // and only the first piece is used; Split returns at least one element even for an
                // empty string.
                string[] targets = target.Split('#');
                if (targets.Length > 0)
                {
                    // The directory part of the target is dropped, so "sub/bracket.doc" becomes
                    // "bracket.doc", resolved against inputPath as "C:\in\bracket.doc".
                    string fileName = System.IO.Path.GetFileName(targets[0]);
                    // Create a full path
                    string fullPath = inputPath + '\\' + fileName;
                    // Components of components are followed in the same way, and every .sab file
                    // goes to the same outPath.
                    ExtractSabFileFromDocument2(fullPath, outPath);
                }
            }
        }

        //---------------------------------------------------------------------
        private static PackagePart GetSabPackagePart(Package package)
        {
            // Returns the first matching part the collection yields, or null when no part URI ends
            // in .sab or .acb, compared case-insensitively.
            PackagePart packagePart = null;
            PackagePartCollection parts = package.GetParts();
            foreach (PackagePart part in parts)
            {
                // Get the sab file type
                if (part.Uri.OriginalString.EndsWith(
                    ".sab", true, CultureInfo.InvariantCulture))
                {
                    packagePart = part;
                    break;
                }
                // Get the acis sab file type
                if (part.Uri.OriginalString.EndsWith(
                   ".acb", true, CultureInfo.InvariantCulture))
                {
                    packagePart = part;
                    break;
                }
            }
            return packagePart;
        }

        //---------------------------------------------------------------------
        private static void CopyStream(Stream source, Stream target)
        {
            // A 32,768-byte buffer, so large parts are copied in chunks rather than loaded whole.
            const int bufSize = 0x8000;
            byte[] buf = new byte[bufSize];
            int bytesRead = 0;
            // Read returns 0 only at end of stream and may return fewer bytes than requested, so
            // each write uses the actual count.
            while ((bytesRead = source.Read(buf, 0, bufSize)) > 0)
                target.Write(buf, 0, bytesRead);
        }

        #endregion helpers
    }
}
