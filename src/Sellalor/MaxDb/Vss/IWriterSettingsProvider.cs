/*
 * Returns the writer settings; SaveSettings persists them.
 */
namespace Sellalor.MaxDb.Vss
{
    public interface IWriterSettingsProvider
    {
        IWriterSettings GetSettings();
        void SaveSettings();    
    }
}
