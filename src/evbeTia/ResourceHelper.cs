/*
 * Reads a resource embedded in the executing assembly into a byte array by copying its manifest
 * stream into a MemoryStream.
 */
using System;
using System.IO;
using System.Reflection;

namespace evbeTia
{
    public static class ResourceHelper
    {
        public static byte[] ReadEmbeddedResourceBytes(string resourceName)
        {
            var asm = Assembly.GetExecutingAssembly();

            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                // An unknown resource name yields a null stream, so the method throws instead of
                // returning null.
                if (stream == null)
                    throw new InvalidOperationException("Resource not found: " + resourceName);

                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
