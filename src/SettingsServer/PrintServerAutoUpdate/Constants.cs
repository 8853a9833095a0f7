/*
 * Product identifiers and the folder and file name where the downloaded updater is saved.
 */
namespace PrintingUpdateService
{
    class Constants
    {
        public const string EXTENSION = "Windows OS";
        public const string PRODUCT_ID = "010PH7";
        public const string PATH = @"C:\NetPrinting\Update\";
        public const string FILE_NAME = "Flip Printing Software AutoUpdater.exe";
    }
}
