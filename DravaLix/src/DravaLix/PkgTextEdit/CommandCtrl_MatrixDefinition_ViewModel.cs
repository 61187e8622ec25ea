/*
 * Holds four nullable strings, MatrixName and the three VariablePos values, and tells
 * INotifyPropertyChanged listeners when one of them actually changes. Each setter compares, stores
 * and then raises the event under its own name, and the properties share no state with each other.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_MatrixDefinition_ViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// All four fields start as null, so the first assignment of any string, even an empty one,
        /// raises an event because null and "" compare as different.
        /// </summary>
        private string matrixName;
        private string variablePosA;
        private string variablePosB;
        private string variablePosC;

        public string MatrixName
        {
            get { return matrixName; }
            set
            {
                // String != compares contents, so assigning an equal text held in a different
                // string instance raises no event.
                if (matrixName != value)
                {
                    matrixName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MatrixName)));
                }
            }
        }

        public string VariablePosA
        {
            get { return variablePosA; }
            set
            {
                if (variablePosA != value)
                {
                    variablePosA = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariablePosA)));
                }
            }
        }

        public string VariablePosB
        {
            get { return variablePosB; }
            set
            {
                if (variablePosB != value)
                {
                    variablePosB = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariablePosB)));
                }
            }
        }

        public string VariablePosC
        {
            get { return variablePosC; }
            set
            {
                if (variablePosC != value)
                {
                    variablePosC = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariablePosC)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
