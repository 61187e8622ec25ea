/*
 * Holds five nullable strings, MatrixName, VariableIndex, VariableTarget and two counter values,
 * and raises PropertyChanged only when a setter receives text that differs from what is stored.
 * The properties are independent, so they can be set in any order, and each notification names
 * just the property that changed, through nameof.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_MatrixQuery_ViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Every field defaults to null until its setter runs; reassigning null to a null field is
        /// ignored.
        /// </summary>
        private string matrixName;
        private string variableIndex;
        private string variableTarget;
        private string variableCounterX;
        private string variableCounterY;

        public string MatrixName
        {
            get { return matrixName; }
            set
            {
                if (matrixName != value)
                {
                    matrixName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MatrixName)));
                }
            }
        }

        public string VariableIndex
        {
            get { return variableIndex; }
            set
            {
                // Equal contents mean no store and no event, so a listener that writes the same
                // text back from its own handler does not start an endless loop.
                if (variableIndex != value)
                {
                    // The field is written before the event is raised, so a handler that reads
                    // VariableIndex already sees the new value.
                    variableIndex = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableIndex)));
                }
            }
        }

        public string VariableTarget
        {
            get { return variableTarget; }
            set
            {
                if (variableTarget != value)
                {
                    variableTarget = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableTarget)));
                }
            }
        }

        public string VariableCounterX
        {
            get { return variableCounterX; }
            set
            {
                if (variableCounterX != value)
                {
                    variableCounterX = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableCounterX)));
                }
            }
        }

        public string VariableCounterY
        {
            get { return variableCounterY; }
            set
            {
                if (variableCounterY != value)
                {
                    variableCounterY = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableCounterY)));
                }
            }
        }

        /// <summary>
        /// The event stays null while no handler is attached, and the ?. invocation in each setter
        /// then simply skips the notification.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
