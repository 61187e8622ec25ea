/*
 * Shows the stored language code as a selection in a combo box and writes the chosen code back.
 * Each time the control becomes visible, Init reads the code through
 * BELBEFENFrontendReader.ReadLanguage and turns it into a list position. Save does the reverse
 * mapping, passes the code to UpdateLanguage and then calls DravaLixControl.BackstageOpen(false).
 * Both directions rely on LanguageIndex values matching the combo box item positions.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for GeneralSettingsControl.xaml
    /// </summary>
    public partial class GeneralSettingsControl : UserControl
    {
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public GeneralSettingsControl()
        {            
            InitializeComponent();
            // Subscribing here means any edit left unsaved is replaced by the stored value when
            // the control is shown again.
            IsVisibleChanged += IsVisibleChangedHandler;
        }

        public void IsVisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            // For IsVisibleChanged, NewValue is a boxed bool, so only a change to visible triggers
            // a reload.
            if ((bool)e.NewValue)
            {
                Init();
            }
        }

        private void Init()
        {
            // Only the second out value is used; the first is discarded.
            BELBEFENFrontendReader.ReadLanguage(out string dummy, out string language);
            // Comparisons are exact and case-sensitive, so "de" or any unknown code selects
            // English.
            if (language == "DE")
                cbLanguage.SelectedIndex = (int)LanguageIndex.IdxGerman;
            else if (language == "FR")
                cbLanguage.SelectedIndex = (int)LanguageIndex.IdxFrench;
            else if (language == "ES")
                cbLanguage.SelectedIndex = (int)LanguageIndex.IdxSpanish;
            else if (language == "IT")
                cbLanguage.SelectedIndex = (int)LanguageIndex.IdxItalian;
            else if (language == "JA")
                cbLanguage.SelectedIndex = (int)LanguageIndex.IdxJapanese;
            else if (language == "PT")
                cbLanguage.SelectedIndex = (int)LanguageIndex.IdxPortuguese;
            else if (language == "ZH")
                cbLanguage.SelectedIndex = (int)LanguageIndex.IdxChinese;
            else
                cbLanguage.SelectedIndex = (int)LanguageIndex.IdxEnglish;
        }

        /// <summary>
        /// This routed-event overload lets XAML reload the stored language, discarding the current
        /// selection.
        /// </summary>
        private void Init(object sender, RoutedEventArgs e)
        {
            Init();
        }

        private void Save(object sender, RoutedEventArgs e)
        {
            string language;

            switch ((LanguageIndex)cbLanguage.SelectedIndex)
            {
                case LanguageIndex.IdxChinese:
                    language = "ZH";
                    break;

                case LanguageIndex.IdxGerman:
                    language = "DE";
                    break;

                // Because default shares English's branch, an unmatched index such as -1 (nothing
                // selected) saves "EN".
                default:
                case LanguageIndex.IdxEnglish:
                    language = "EN";
                    break;

                case LanguageIndex.IdxFrench:
                    language = "FR";
                    break;
                case LanguageIndex.IdxSpanish:
                    language = "ES";
                    break;
                case LanguageIndex.IdxItalian:
                    language = "IT";
                    break;
                case LanguageIndex.IdxJapanese:
                    language = "JA";
                    break;

                case LanguageIndex.IdxPortuguese:
                    language = "PT";
                    break;

            }

            log.InfoFormat("Setting language to \"" + language + "\"");
            BELBEFENFrontendReader.UpdateLanguage(language);
            DravaLixControl.BackstageOpen(false);
        }

        /// <summary>
        /// Values start at 0 (Chinese) in this order, and the casts use them directly as combo box
        /// positions.
        /// </summary>
        private enum LanguageIndex
        {
            IdxChinese,
            IdxGerman,
            IdxEnglish,
            IdxFrench,
            IdxSpanish,
            IdxItalian,
            IdxJapanese,
            IdxPortuguese
        };


    }
}
