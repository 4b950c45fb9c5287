/*
 * Base for selectable options: it pairs a value of T with a label and an optional sub-label, and
 * ToString returns the label.
 */
namespace VELVARIA.ViewModels.UtilityViewModels.Options
{
	public abstract class OptionViewModel<T> : ViewModelBase
	{
		/// <summary>
		/// Called from the base constructor, so an override may rely only on Option, which is
		/// assigned just before the call.
		/// </summary>
		protected abstract string GetDefaultText();

		public OptionViewModel(T option)
		{
			Option = option;
			Text = GetDefaultText();
		}

		public OptionViewModel(T option, string text)
		{
			Option = option;
			Text = text;
		}

		public OptionViewModel(T option, string text, string subText)
			: this(option, text)
		{
			SubText = subText;
		}

		public T Option { get; }
		public string Text { get; }
		public string SubText { get; }
		public bool HasSubText => !string.IsNullOrEmpty(SubText);

		public void Refresh()
		{
			OnPropertyChanged("SubText");
			OnPropertyChanged("HasSubText");
		}

		public override string ToString() => Text;
	}
}
