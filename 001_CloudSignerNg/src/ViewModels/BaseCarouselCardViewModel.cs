/*
 * Empty view model base with only a parameterless constructor.
 */
using CloudSigner.DataModel;

namespace CloudSignerNg.ViewModels
{
    public class BaseCarouselCardViewModel : ViewModelBase
    {
        public BaseCarouselCardViewModel()
        {
        }
    }
}
