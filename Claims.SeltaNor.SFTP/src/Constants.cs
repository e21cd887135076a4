/*
 * Holds the remote folder names and the outbound file-name parts used to build SFTP paths. Test
 * folders are relative while production folders start with a slash, and each folder ends with a
 * slash. ArchiveFolder is placed below a response file's own directory.
 */
namespace Claims.SeltaNor.SFTP
{
    internal sealed class Constants
    {
        public static string ArchiveFolder = "done";

        public const string TestFromFolder = "TEST/fromEHG/";
        public const string ProdFromFolder = "/fromEHG/";
        public const string TestMedicalFromFolder = "Medical/fromEHG/TEST/";
        public const string ProdMedicalFromFolder = "/Medical/fromEHG/";
        public const string TestToFolder = "TEST/toEHG/";
        public const string ProdToFolder = "/toEHG/";
        public const string TestMedicalToFolder = "Medical/toEHG/TEST/";
        public const string ProdMedicalToFolder = "/Medical/toEHG/";
        public const string FilePrefix = "Dorbetix.";
        public const string FileExtension = ".837";
    }
}
