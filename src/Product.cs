/*
 * Describes a licensed product with its own encryption key, plus a static product list shared
 * across the whole process.
 */
using System.Collections.Generic;
using System.Text;
using Westwind.Utilities;

namespace Westwind.Licensing
{
    public class Product
    {
        public static List<Product> ProductList { get; set; } = new List<Product>();

        public string ProductSku { get; set; }

        public string ProductName { get; set; }

        public string EncryptionKey { get; set; }

        public byte[] EncryptionKeyBytes
        {
            // Encoded from EncryptionKey as UTF-8 on every read; when EncryptionKey is null,
            // GetBytes throws.
            get { return Encoding.UTF8.GetBytes(EncryptionKey); }
        }

        
    }
}
