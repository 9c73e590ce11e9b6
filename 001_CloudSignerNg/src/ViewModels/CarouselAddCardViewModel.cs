/*
 * Carousel entry that adds a card instead of showing one. Its single command forwards the click to
 * the injected navigation's OnAddNewVirtualCard.
 */
using System.Reactive;
using CloudSignerNg.Interfaces;
using ReactiveUI;

namespace CloudSignerNg.ViewModels;

public class CarouselAddCardViewModel : BaseCarouselCardViewModel
{
    private readonly INavigation _navigation;

    public CarouselAddCardViewModel(INavigation navigation)
    {
        _navigation      = navigation;
        OnAddCardCommand = ReactiveCommand.Create(() => { _navigation.OnAddNewVirtualCard(); });
    }

    public ReactiveCommand<Unit, Unit> OnAddCardCommand { get; }
}
