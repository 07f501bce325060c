/*
 * Displays one runtime's label, current value and units in a list row, refreshed on each render
 * pass. The value comes either from the log at the cursor or from the live reading, depending on
 * ShowLoggedValues, and the value brush is rebuilt only when the colour string changes. The item
 * listens to the runtime's PropertiesChanged to reload its label, units and colour, and OnDispose
 * detaches that handler and drops the runtime. Pressing the mouse on the item starts a copy drag
 * carrying a RuntimeReference built from the runtime's abbreviation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyreZa.Core;
using Valvario.Common;
using Valvario.Wpf;

namespace CyreZa
{
	/// <summary>
	/// Interaction logic for RuntimeListItem.xaml
	/// </summary>
	public partial class RuntimeListItem : RealtimeUserControl
	{
		#region Variables

		private IRuntime _runtime;
		private string _colour;
		/// <summary>
		/// Starts empty so the first colour received always differs from it and creates the value
		/// brush.
		/// </summary>
		private string _currentColour = "";

		/// <summary>
		/// When true, the value comes from the log at the cursor instead of the live reading.
		/// </summary>
		public bool ShowLoggedValues { get; set; }
		public IRuntime Runtime { get { return _runtime; } }
		public string Colour { get { return _colour; } }

		#endregion

		#region Constructors & Destructors

		/// <param name="runtime"></param>
		public RuntimeListItem(IRuntime runtime)
		{
			InitializeComponent();
			_runtime = runtime;
			if (_runtime == null) Factory.Logger.Log("Runtime list item reference is null");

			Init();
		}

		/// <inheritdoc/>
		protected override void OnRendering(object sender, EventArgs e)
		{
			UpdateOnRender();
		}

		/// <param name="runtimeReference"></param>
		public RuntimeListItem(RuntimeReference runtimeReference)
		{
			InitializeComponent();
			// Reset is called before reading Runtime so the reference looks the runtime up again
			// instead of using an earlier result.
			runtimeReference.Reset(); // to re-search for the runtime
			_runtime = runtimeReference.Runtime;
			if (_runtime == null) Factory.Logger.Log($"Runtime Not Found: {runtimeReference.ID}.");

			Init();
		}

		private void Init()
		{
			InitListItem();
			if (_runtime != null)
				_runtime.PropertiesChanged += Runtime_PropertiesChanged;
		}

		#endregion

		#region Methods

		public void InitListItem()
		{
			if (Runtime == null) return;
			tbLabel.Text = Runtime?.Label ?? "-";
			tbUnits.Text = Runtime?.UnitsString;
			_colour = _runtime?.Colour;

			// The label's brush is built from the runtime's colour string, which ColorConverter
			// parses.
			SolidColorBrush foreground = new SolidColorBrush((Color)(ColorConverter.ConvertFromString(Colour)));
			tbLabel.Foreground = foreground;
		}

		public void UpdateOnRender()
		{
			// The item updates only once the base control reports it is loaded; after OnDispose
			// the runtime is null and nothing updates.
			if (!_loaded || Runtime == null) return;

			string displayValue;
			string displayColor;
			if (ShowLoggedValues == true)
			{
				try
				{
					displayValue = Runtime?.GetLoggedValueString() ?? "-";
					displayColor = Runtime?.LoggedValueColour ?? "#FFFFFFFF";
				}
				catch
				{
					// If reading the logged value throws, the render pass is skipped and the
					// previous text and colour stay on screen.
					return;
				}
			}
			else
			{
				displayValue = Runtime?.DisplayValueString ?? "-";
				displayColor = Runtime?.ValueColour ?? "#FFFFFFFF";
			}
			UpdateValueOnRender(displayValue, displayColor);
		}

		public void UpdateValueOnRender(string value, string colour)
		{
			tbValue.Text = value;

			// Comparing strings avoids allocating a new brush on every render when the colour has
			// not changed.
			if (colour != _currentColour)
			{
				_currentColour = colour;
				SolidColorBrush foreground = new SolidColorBrush((Color)(ColorConverter.ConvertFromString(colour)));
				tbValue.Foreground = foreground;
				tbUnits.Foreground = foreground;
			}
		}

		/// <inheritdoc/>
		public override void OnDispose()
		{
			if (_runtime != null)
				_runtime.PropertiesChanged -= Runtime_PropertiesChanged;
			_runtime = null;
		}

		private void Runtime_PropertiesChanged(object sender, RuntimeEventArgs e)
		{
			// The handler is run through the control's Dispatcher because InitListItem sets text
			// block properties.
			Dispatcher.Invoke(() =>
			{
				InitListItem();
			});
		}

		#endregion

		#region Events

		private void OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (_runtime != null)
				DragDrop.DoDragDrop(this, new RuntimeReference(_runtime.Abbreviation), DragDropEffects.Copy);
		}

		#endregion
	}
}
