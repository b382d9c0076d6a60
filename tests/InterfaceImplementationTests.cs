using System;
using System.IO;
using System.IO.Packaging;
using Xunit;

namespace ObnoVio.Tests
{
    /// <summary>
    /// Goes through both jobs as the add-in does, on small documents made in a temporary folder.
    /// </summary>
    public class InterfaceImplementationTests : IDisposable
    {
        /// <summary>
        /// Component references are written with this relationship type, and the SAT tests expect
        /// the library to follow them to the component documents.
        /// </summary>
        private const string AssemblyComponent = "http://www.oblalio.com/relationships/external/assemblyComponent";

        private readonly string folder;
        private readonly string outPath;
        private readonly IOblaLioManagedInterface library = new InterfaceImplementation();

        //---------------------------------------------------------------------
        public InterfaceImplementationTests()
        {
            folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The trailing slash is needed because the tests build output names by plain
            // concatenation, as outPath + "Asm.sab". CreateDirectory also creates the parent
            // folder.
            outPath = Path.Combine(folder, "out") + "/";
            Directory.CreateDirectory(outPath);
        }

        //---------------------------------------------------------------------
        public void Dispose()
        {
            // A recursive delete removes the documents and every output file. A fresh Guid folder
            // per test keeps tests from seeing each other's files.
            Directory.Delete(folder, true);
        }

        #region jobs

        //---------------------------------------------------------------------
        [Fact]
        public void CreateBMPFileWritesTheThumbnailAsBitmap()
        {
            string document = MakeDocument("Part.doc", null, null, true);
            string bmpFile = Path.Combine(outPath, "Part.bmp");

            Assert.Equal(1, library.CreateBMPFile(document, bmpFile));

            byte[] written = File.ReadAllBytes(bmpFile);
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(written, 0, 2));
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(bmpFile))
            {
                // The 4 x 3 size comes from MakeDocument's thumbnail, so the conversion must keep
                // the image dimensions.
                Assert.Equal(4, image.Width);
                Assert.Equal(3, image.Height);
            }
        }

        //---------------------------------------------------------------------
        [Fact]
        public void CreateSATFileWritesTheAssemblyAndItsComponents()
        {
            MakeDocument("Gear.doc", "/OblaLio/Geometry/body.sab", null, false);
            MakeDocument("Bolt.doc", "/OblaLio/Geometry/body.acb", null, false);
            string document = MakeDocument("Asm.doc", "/OblaLio/Geometry/body.sab", new string[] { "Gear.doc", "Bolt.doc" }, false);

            Assert.Equal(1, library.CreateSATFile(document, outPath));

            // The expected text is the document file name followed by the geometry part name, as
            // MakeDocument writes it. Output is named after the document, so Bolt's .acb part
            // still lands in Bolt.sab.
            Assert.Equal("Asm.doc/OblaLio/Geometry/body.sab", File.ReadAllText(outPath + "Asm.sab"));
            Assert.Equal("Gear.doc/OblaLio/Geometry/body.sab", File.ReadAllText(outPath + "Gear.sab"));
            Assert.Equal("Bolt.doc/OblaLio/Geometry/body.acb", File.ReadAllText(outPath + "Bolt.sab"));
        }

        #endregion jobs

        #region rules the jobs rest on

        //---------------------------------------------------------------------
        [Fact]
        public void DocumentWithoutThumbnailWritesNothingAndStillReturnsOne()
        {
            string document = MakeDocument("Part.doc", null, null, false);
            string bmpFile = Path.Combine(outPath, "Part.bmp");

            // The return value is 1 even when there is no thumbnail to write.
            Assert.Equal(1, library.CreateBMPFile(document, bmpFile));
            Assert.False(File.Exists(bmpFile));
        }

        //---------------------------------------------------------------------
        [Fact]
        public void ComponentReferenceWithFragmentAndDirectoryIsFoundBesideTheAssembly()
        {
            MakeDocument("Gear.doc", "/OblaLio/Geometry/body.sab", null, false);
            // Only Gear.doc exists, beside Asm.doc. The directory and the "#body" fragment must
            // therefore be dropped when the reference is resolved.
            string document = MakeDocument("Asm.doc", "/OblaLio/Geometry/body.sab", new string[] { "elsewhere/Gear.doc#body" }, false);

            library.CreateSATFile(document, outPath);

            Assert.Equal("Gear.doc/OblaLio/Geometry/body.sab", File.ReadAllText(outPath + "Gear.sab"));
        }

        //---------------------------------------------------------------------
        [Fact]
        public void ExistingOutputFileIsKept()
        {
            string document = MakeDocument("Gear.doc", "/OblaLio/Geometry/body.sab", null, false);
            // A file already at the output name must survive CreateSATFile untouched.
            File.WriteAllText(outPath + "Gear.sab", "kept");

            library.CreateSATFile(document, outPath);

            Assert.Equal("kept", File.ReadAllText(outPath + "Gear.sab"));
        }

        #endregion rules the jobs rest on

        #region helpers

        //---------------------------------------------------------------------
        /// <summary>
        /// Makes a document in the temporary folder: a main part with the given component
        /// references, a geometry part holding its own name and part name, and a 4 x 3 PNG
        /// thumbnail when asked.
        /// </summary>
        private string MakeDocument(string name, string geometryPart, string[] components, bool thumbnail)
        {
            string fileName = Path.Combine(folder, name);
            using (Package package = Package.Open(fileName, FileMode.Create))
            {
                PackagePart main = package.CreatePart(new Uri("/OblaLio/document.xml", UriKind.Relative), "text/xml");
                // A null array means no component references.
                foreach (string component in components ?? new string[0])
                {
                    main.CreateRelationship(new Uri(component, UriKind.Relative), TargetMode.External, AssemblyComponent);
                }
                if (geometryPart != null)
                {
                    PackagePart part = package.CreatePart(new Uri(geometryPart, UriKind.Relative), "application/octet-stream");
                    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(name + geometryPart);
                    part.GetStream().Write(bytes, 0, bytes.Length);
                }
                if (thumbnail)
                {
                    PackagePart part = package.CreatePart(new Uri("/docProps/thumbnail.png", UriKind.Relative), "image/png");
                    // The part stream is disposed before the package closes, so the PNG bytes are
                    // in the part when it is saved.
                    using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(4, 3))
                    using (Stream stream = part.GetStream())
                    {
                        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
            }
            return fileName;
        }

        #endregion helpers
    }
}
