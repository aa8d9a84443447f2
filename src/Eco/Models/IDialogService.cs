/*
 * Each dialog call takes a filter string and returns a bool; the path is exchanged through
 * FilePath.
 */
namespace Eco.Models
{
    public interface IDialogService
    {
        string FilePath { get; set; }

        bool OpenFileDialog(string filter);

        bool SaveFileDialog(string filter);
    }
}
