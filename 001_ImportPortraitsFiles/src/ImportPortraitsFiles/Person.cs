/*
 * Carries one portrait import: who the file belongs to (an e-mail address, or a domain and login)
 * and the file's path. It also holds the re-encoded image bytes and their SHA-1 hash, which the
 * importer compares with the hash stored in the database. The hash is recomputed whenever Portrait
 * is set, so it always belongs to the current bytes.
 */
using System;
using System.Linq;
using System.Text;

namespace ImportPortraitsFiles
{
    public class Person
    {
        private string domain = "";
        private string login = "";
        private string path;
        private byte[] portrait;
        public string Domain;
        public int Id;
        public string Email = "";

        private string hash = "";

        public Person()
        {
        }

        public Person(string domain, string login, string path)
        {
            this.login = login;
            this.domain = domain;
            this.path = path;
        }

        public Person(string email, string path)
        {
            this.Email = email;
            this.path = path;
        }

        /// <summary>
        /// Setting the bytes replaces the hash in the same step; a null value stores null and
        /// resets the hash to "".
        /// </summary>
        public byte[] Portrait
        {
            get { return portrait; }
            set
            {
                portrait = value;
                hash = CalculateSHA1Hash(portrait);
            }
        }

        /// <summary>
        /// Joins domain and login as "dom\jsmith", or returns just the login when the domain is
        /// empty; a Person built from an e-mail address has an empty Login.
        /// </summary>
        public string Login
        {
            get
            {
                return domain != "" ? domain + "\\" + login : login;
            }
        }

        public string Hash
        {
            get
            {
                return hash;
            }
        }

        /// <summary>
        /// A null argument never matches, even when no hash has been computed and hash is "".
        /// </summary>
        public bool IsHashEqual(string cmpHash)
        {
            return cmpHash != null && hash == cmpHash;
        }

        public static byte[] ImageToByteArray(System.Drawing.Image img)
        {
            System.Drawing.ImageConverter converter = new System.Drawing.ImageConverter();
            return (byte[])converter.ConvertTo(img, typeof(byte[]));
        }

        public static System.Drawing.Image ByteArrayToImage(byte[] byteArrayIn)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream(byteArrayIn);
            System.Drawing.Image returnImage = System.Drawing.Image.FromStream(stream);
            return returnImage;
        }

        /// <summary>
        /// Returns 40 uppercase hex characters, two per byte of the 20-byte SHA-1 digest ("X2"
        /// pads, so byte 0x0A becomes "0A"), or "" for null input.
        /// </summary>
        public string CalculateSHA1Hash(byte[] img)
        {
            System.Security.Cryptography.SHA1 sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            if (img != null)
            {
                byte[] data = sha1.ComputeHash(img);
                StringBuilder sBuilder = new StringBuilder();

                for (int i = 0; i < data.Length; i++)
                {
                    sBuilder.Append(data[i].ToString("X2"));
                }

                return sBuilder.ToString();
            }
            return "";
        }

        static private void WriteRedLine(string str)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(str);
            Console.ResetColor();
        }
    }


}
