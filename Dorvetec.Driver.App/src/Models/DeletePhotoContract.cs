/*
 * Carries only a Service string, the sole field of a photo deletion.
 */
namespace Dorvetec.Driver.App.Models
{
    public class DeletePhotoContract
    {
        public string Service { get; set; }
    }
}
