/*
 * Forwards navigation and UI events to an INavigation supplied later through InjectProxy, so
 * callers can hold this service before the real handler exists. Until a proxy is injected, every
 * call is ignored. Injecting again replaces the target.
 */
using CloudSignerNg.Interfaces;

namespace CloudSignerNg.Services
{
	internal class NavigationService : INavigation, IUiEvents
	{
		private INavigation? navigation = null;

		public void ChangeView(string viewName)
		{
			navigation?.ChangeView(viewName);
		}

		public void InjectProxy(INavigation ni)
		{
			navigation = ni;
		}

		public void OnAddNewVirtualCard()
		{
			navigation?.OnAddNewVirtualCard();
		}

		public void OnCardSelected(ICarouselCardViewModel cardModel)
		{
			navigation?.OnCardSelected(cardModel);
		}

		public void OnCardsView()
		{
			navigation?.OnCardsView();
		}

		public void OnCertificateSelected(ICertificateViewModel certificateModel)
		{
			navigation?.OnCertificateSelected(certificateModel);
		}

		public void OnKeySelected(IKeyViewModel keyModel)
		{
			navigation?.OnKeySelected(keyModel);
		}
	}
}
