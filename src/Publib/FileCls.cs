/*
 * Holds a file's name, full path and an Md5 string as plain settable properties, with no checks
 * and no computation of the hash.
 */
namespace Publib
{
    public class FileCls
    {
        private string filename;

        public string Filename
        {
            get { return filename; }
            set { filename = value; }
        }

        private string fullpath;

        public string Fullpath
        {
            get { return fullpath; }
            set { fullpath = value; }
        }

        private string md5;

        public string Md5
        {
            get { return md5; }
            set { md5 = value; }
        }

    }
}
