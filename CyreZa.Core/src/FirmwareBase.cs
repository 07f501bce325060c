/*
 * Base for firmware descriptions: it owns a runtimes collection and an enum-list collection, and
 * tells the parent device when the version changes. The constructor hands the runtimes collection
 * to the enum-list collection, which serves list ID 1 and the 'runtimes' key from it. Dispose
 * calls the subclass's OnDispose.
 */
using System;
using System.Collections.Generic;

using Prism.Mvvm;

namespace CyreZa.Core
{
	public abstract class FirmwareBase : BindableBase, IFirmware, IDisposable
	{
		private bool _disposed = false;
		private readonly RuntimesCollection _runtimesCollection;
		private readonly EnumListCollection _enumListCollection;
		private VersionInfo _version;


		public abstract IDevice ParentDevice { get; }
		public bool IsBeta { get; set; }
		public virtual string VersionString => Version.VersionString;
		public VersionInfo Version
		{
			get => _version;
			set
			{
				if (SetProperty(ref _version, value))
					ParentDevice?.OnFirmwareVersionChanged(_version);
			}
		}
		public RuntimesCollection Runtimes => _runtimesCollection;
		public EnumListCollection EnumLists => _enumListCollection;
		public IUnitsCollection Units => Factory.Units;
		public List<INavTreeItem> AllNavigationItems { get; set; }


		public FirmwareBase()
		{
			_runtimesCollection = new RuntimesCollection();
			_enumListCollection = new EnumListCollection();
			_enumListCollection.ExternalRuntimesCollection = _runtimesCollection;
			AllNavigationItems = new List<INavTreeItem>();
		}

		protected abstract void OnDispose();

		public void Dispose()
		{
			if (_disposed) return;

			OnDispose();

			// The flag is set after OnDispose, so if OnDispose throws, a later Dispose call runs
			// it again.
			_disposed = true;
		}
	}
}
