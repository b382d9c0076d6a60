/*
 * Exposes the two packaging operations through COM by delegating to SelvaLin; each method returns
 * 1 whatever happens.
 */
using System.Runtime.InteropServices;

namespace ObnoVio
{
    [ComVisible(true)]
    public class InterfaceImplementation : IOblaLioManagedInterface
    {
        public int CreateBMPFile(string inName, string outName)
        {
            SelvaLin.SaveThumbnailAsBmp(inName, outName);
            // SelvaLin swallows its own exceptions, so this value does not show whether a file was
            // written.
            return 1; 
        }

        public int CreateSATFile(string inName, string outPath)
        {
            SelvaLin.ExtractSabFileFromDocument2(inName, outPath);
            return 1;
        }
    }
}
