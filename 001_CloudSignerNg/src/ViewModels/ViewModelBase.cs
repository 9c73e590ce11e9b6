/*
 * Common ReactiveObject base that gives view models property change notification.
 */
using ReactiveUI;

namespace CloudSignerNg.ViewModels
{
	public abstract class ViewModelBase : ReactiveObject
	{
	}
}
