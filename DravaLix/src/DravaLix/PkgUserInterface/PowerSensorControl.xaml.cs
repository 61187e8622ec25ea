/*
 * Shows live readings from one power sensor: power, voltage, current, consumed energy, and a load
 * percentage shown both as text and on a bar. Assigning PowerSensor moves six change-event
 * subscriptions from the old sensor to the new one and sets the group header. Each event handler
 * calls one or more Update methods. Each Update method runs its Invoke method directly when
 * already on the control's dispatcher thread, and otherwise queues it with Dispatcher.BeginInvoke,
 * so sensor events raised on another thread never touch the UI elements directly. Every Invoke
 * method writes "n.a." in a gray brush while no sensor is assigned, and otherwise writes the
 * formatted value in the accent brush.
 */
using DravaLix.PkgSensor;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for PowerSensorControl.xaml
    /// </summary>
    public partial class PowerSensorControl : UserControl
    {
        /// <summary>
        /// Sensor whose events are currently subscribed; while it is null, every reading shows
        /// "n.a.".
        /// </summary>
        private DravaLix.PkgSensor.PowerSensor m_Sensor = null;

        public DravaLix.PkgSensor.PowerSensor PowerSensor
        {
            get
            {
                return m_Sensor;
            }
            set
            {
                // The old sensor is detached first so it stops driving this control; otherwise
                // both sensors would update the same fields, and the old sensor would still hold
                // this control through its handlers.
                if (m_Sensor != null)
                {
                    m_Sensor.ConsumedEnergyChanged -= OnSensor_ConsumedEnergyChanged;
                    m_Sensor.CurrentChanged -= OnSensor_CurrentChanged;
                    m_Sensor.VoltageChanged -= OnSensor_VoltageChanged;
                    m_Sensor.PowerChanged -= OnSensor_PowerChanged;
                    m_Sensor.ConnectedChanged -= OnSensor_ConnectedChanged;
                    m_Sensor.PercentChanged -= OnSensor_PercentChanged;
                }
                // The setter itself refreshes no readings, so the fields keep their previous text
                // until the new sensor raises one of its events.
                m_Sensor = value;
                if (m_Sensor != null)
                {
                    m_Sensor.ConsumedEnergyChanged += OnSensor_ConsumedEnergyChanged;
                    m_Sensor.CurrentChanged += OnSensor_CurrentChanged;
                    m_Sensor.VoltageChanged += OnSensor_VoltageChanged;
                    m_Sensor.PowerChanged += OnSensor_PowerChanged;
                    m_Sensor.ConnectedChanged += OnSensor_ConnectedChanged;
                    m_Sensor.PercentChanged += OnSensor_PercentChanged;
                    // Underscores in the sensor name become spaces in the header, so "Main_Supply"
                    // is shown as "Main Supply".
                    Group.Header = m_Sensor.Name.Replace('_', ' ');
                }
                else
                {
                    Group.Header = "";
                }
            }
        }

        private void OnSensor_PercentChanged()
        {    
            UpdatePercent();
        }

        /// <summary>
        /// A connection change refreshes all five readings, because no single value event covers
        /// them all.
        /// </summary>
        private void OnSensor_ConnectedChanged()
        {
            UpdatePower();
            UpdateCurrent();
            UpdateEnergy();
            UpdateVoltage();
            UpdatePercent();
        }

        /// <summary>
        /// Parameterless delegate used to queue the Invoke methods on the dispatcher.
        /// </summary>
        private delegate void UpdateInvoker();

        private void InvokeUpdatePercent()
        {
            // The bar is reset to 0 and disabled without a sensor, so no stale load stays visible.
            if (m_Sensor == null)
            {
                Percent.Text = "n.a.";
                Percent.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                LoadBar.Value = 0;
                LoadBar.IsEnabled = false;
            }
            else
            {
                LoadBar.IsEnabled = true;
                // The same Percent value feeds both the bar and the label, so a percent of 42
                // shows as "42 %".
                LoadBar.Value = m_Sensor.Percent;
                Percent.Text = m_Sensor.Percent.ToString() + " %";
                Percent.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
        }

        private void InvokeUpdatePower()
        {
            if (m_Sensor == null)
            {
                Power.Text = "n.a.";
                Power.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            else
            {
                // Two decimals, so a power of 12.3456 shows as "12.35 W".
                Power.Text = string.Format("{0:F2} W", m_Sensor.Power);
                Power.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
        }
        private void InvokeUpdateVoltage()
        {
            if (m_Sensor == null)
            {
                Voltage.Text = "n.a.";
                Voltage.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            else
            {
                Voltage.Text = string.Format("{0:F2} V", m_Sensor.Voltage);
                Voltage.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
        }
        private void InvokeUpdateCurrent()
        {
            if (m_Sensor == null)
            {
                Current.Text = "n.a.";
                Current.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            else
            {
                // Current is scaled by 1000 before the mA suffix and shown without decimals, so
                // 0.1234 shows as "123 mA".
                Current.Text = string.Format("{0:F0} mA", 1000 * m_Sensor.Current);
                Current.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
        }
        private void InvokeUpdateEnergy()
        {
            if (m_Sensor == null)
            {
                Energy.Text = "n.a.";
                Energy.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            else
            {
                // ConsumedEnergy is scaled by 0.001 before the kJ suffix, so 12340 shows as "12.34
                // kJ".
                Energy.Text = string.Format("{0:F2} kJ", 0.001 * m_Sensor.ConsumedEnergy);
                Energy.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
        }

        private void UpdatePower()
        {
            // CheckAccess is false when the caller is not on the dispatcher thread. BeginInvoke
            // then queues the update and returns at once, so the text changes later. On the UI
            // thread the update runs immediately. The four Update methods below follow the same
            // pattern.
            if (this.Dispatcher.CheckAccess() == false) this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdatePower));
            else InvokeUpdatePower();
        }
        private void UpdatePercent()
        {
            if (this.Dispatcher.CheckAccess() == false) this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdatePercent));
            else InvokeUpdatePercent();
        }
        private void UpdateVoltage()
        {
            if (this.Dispatcher.CheckAccess() == false) this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateVoltage));
            else InvokeUpdateVoltage();
        }
        private void UpdateEnergy()
        {
            if (this.Dispatcher.CheckAccess() == false) this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateEnergy));
            else InvokeUpdateEnergy();
        }
        private void UpdateCurrent()
        {
            if (this.Dispatcher.CheckAccess() == false) this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateCurrent));
            else InvokeUpdateCurrent();
        }
        private void OnSensor_PowerChanged()
        {
            UpdatePower();
        }
        /// <summary>
        /// A voltage event refreshes the percent display as well. Apart from ConnectedChanged, this
        /// is the only event besides PercentChanged that does so.
        /// </summary>
        private void OnSensor_VoltageChanged()
        {
            UpdateVoltage();
            UpdatePercent();
        }
        private void OnSensor_CurrentChanged()
        {
            UpdateCurrent();
        }
        private void OnSensor_ConsumedEnergyChanged()
        {
            UpdateEnergy();
        }

        /// <summary>
        /// InitializeComponent must run first because the Update methods write to the named XAML
        /// elements. With m_Sensor still null, every field starts as "n.a." and the bar starts
        /// disabled.
        /// </summary>
        public PowerSensorControl()
        {
            InitializeComponent();
            UpdatePower();
            UpdateCurrent();
            UpdateEnergy();
            UpdateVoltage();
            UpdatePercent();
        }
    }
}
