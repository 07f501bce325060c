/*
 * Static access point that core code uses to reach shared services and to build domain objects.
 * Read-only accessors forward to GetInstance-style methods for the controller, language, CAN
 * interfaces, CAN Studio, data logger and file handler, and creation methods build variables,
 * runtimes, devices, CAN networks, logging and gauge items, many from XML nodes. Work that needs
 * the user interface (dispatcher, startup items, config storage, logging tabs, views, charts,
 * gauges, shutdown) is forwarded to an IUiFactory, which must be registered with SetUiFactory
 * first. Dialogs, the dialog service and the region manager are held in static fields that outside
 * code sets and these accessors return unchanged. Several creators log failures and return null,
 * while the id-based CreateVariable and CreateDevice throw when a type or its constants cannot be
 * found.
 */
using System;
using Valvario.CAN;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml;

using Valvario.Common;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace CyreZa.Core
{
    public static partial class Factory
    {
        #region Application

        /// <summary>
        /// Gets the application version. The first two values should match the last two values in the Application.ProductVersion
        /// </summary>
        public static Version AppVersion { get => UiFactory?.AppVersion; }
        #region Application Dispatcher
        /// <summary>
        /// Passes true as the wait flag to the UI factory. It reads the backing field directly
        /// instead of the UiFactory property, so no warning is logged when no factory has been set.
        /// </summary>
        public static void RunDispatcherActionAndWait(Action action)
        {
            _uiFactory.RunDispatcherAction(action, true);
        }

        /// <summary>
        /// Same call as RunDispatcherActionAndWait but with the wait flag false. It also bypasses
        /// the UiFactory property and its null check.
        /// </summary>
        public static void RunDispatcherAction(Action action)
        {
            _uiFactory.RunDispatcherAction(action, false);
        }
        #endregion

        /// <summary>
        /// Gets the application controller instance.
        /// </summary>
        public static ApplicationController AppController
        {
            // Factory keeps no reference of its own: every read goes back to
            // ApplicationController.GetInstance.
            get { return ApplicationController.GetInstance(); }
        }

        /// <summary>
        /// Gets the language instance.
        /// </summary>
        public static Languages.Language Languages
        {
            get { return Core.Languages.Language.Instance; }
        }

        /// <summary>
        /// Gets the Valvario CAN FD interface. (using a PCAN-USB)
        /// </summary>
        public static ValvarioCanFd ValvarioCanInterface
        {
            // This accessor and the Kvaser, PEAK and CAN Studio accessors below all forward each
            // read to their type's GetInstance method. Nothing is cached in Factory.
            get { return ValvarioCanFd.GetInstance(); }
        }

        /// <summary>
        /// Gets the Kvaser CAN interface.
        /// </summary>
        public static KvaserCan KvaserCanInterface
        {
            get { return KvaserCan.GetInstance(); }
        }

        /// <summary>
        /// Gets the PEAK CAN interface.
        /// </summary>
        public static PeakCan PeakCanInterface
        {
            get { return PeakCan.GetInstance(); }
        }

        /// <summary>
        /// Gets the CAN Studio instance.
        /// </summary>
        public static CanStudio CanStudio
        {
            get { return CanStudio.GetInstance(); }
        }

        /// <summary>
        /// Backing store for the UI factory. It stays null until SetUiFactory is called. The
        /// dispatcher methods read it directly; every other UI-dependent member goes through the
        /// UiFactory property.
        /// </summary>
        private static IUiFactory _uiFactory;

        /// <summary>
        /// Sets the UI Factory.
        /// </summary>
        public static void SetUiFactory(IUiFactory factory)
        {
            // Null is accepted here. After that, the next read through the UiFactory property logs
            // a warning and throws.
            UiFactory = factory;
        }

        private static IUiFactory UiFactory
        {
            get
            {
                // Members that depend on the UI layer go through this getter: startup items,
                // config storage, logging and gauge items, and shutdown. If they are called before
                // SetUiFactory, they fail here. The exception is logged at Warning first and then
                // thrown to the caller.
                if (_uiFactory == null)
                {
                    NullReferenceException exception = new NullReferenceException("UI Factory is null!");
                    Logger.Log(exception, LogLevel.Warning);
                    throw exception;
                }
                return _uiFactory;
            }
            set { _uiFactory = value; }
        }

        /// <summary>
        /// This should only be called at the very startup of the application.  Creates the various <see cref="IPresentableItem"/>s that should appear on startup.
        /// </summary>
        public static void CreateStartupItems()
        {
            // Needs SetUiFactory to have run first; otherwise the UiFactory getter throws before
            // anything is created.
            UiFactory.CreateStartupItems();
        }
        #endregion

        #region Logger
        /// <summary>
        /// Built once, when the type is initialised. Each log call goes to both a file logger,
        /// which writes under the app logger folder through the shared FileHandler, and a front-end
        /// logger. Because this is a static initialiser, an exception from either logger's
        /// constructor surfaces as a type initialisation failure on the first use of Factory.
        /// </summary>
        private static readonly IAppLoggerFactory AppLoggerFactory = new BaseAppLoggerFactory(new IAppLogger[] { new FileLogger(AppFilePaths.AppLoggerFolderPath, Files), new FrontEndLogger() });

        /// <summary>
        /// Gets the application's Logger.
        /// </summary>
        public static IAppLoggerFactory Logger
        {
            get { return AppLoggerFactory; }
        }
        #endregion

        #region Files
        public static FileHandler Files
        {
            // Forwards to FileHandler.GetFileHandler on every read.
            get { return FileHandler.GetFileHandler; }
        }

        public static string SelectFolder(string currentPath = null)
        {
            return UiFactory?.SelectFolder(currentPath);
        }

        #region Task Manager
        #region Creators
        /// <summary>
        /// Gets a new <see cref="ITaskManager"/> instance.
        /// </summary>
        public static ITaskManager Task
        {
            // A new TaskManager is created on every read. Callers that need to keep working with
            // the same manager must store the returned instance rather than reading Task again.
            get { return new TaskManager(); }
        }
        #endregion
        #endregion
        #endregion

        #region App Data and User Settings

        #region App Config File Storage
        /// <summary>
        /// Gets the current app config file storage.
        /// </summary>
        public static IAppConfigStorage AppConfigStorage
        {
            // The storage object comes from the registered UI factory, so this throws until
            // SetUiFactory has been called.
            get { return UiFactory.AppConfigStorage; }
        }
        #endregion
        #endregion

        #region Dialogs
        /// <summary>
        /// This field, _dialogService and _regionManager follow one pattern: their Set methods
        /// store the given value and the getters return it unchanged. Each getter returns null
        /// until its setter has run, and none of them checks for that.
        /// </summary>
        private static IDialogs _dialogs;

        public static IDialogs Dialogs
        {
            get { return _dialogs; }
        }

        public static void SetDialogs(IDialogs dialogs)
        {
            _dialogs = dialogs;
        }

        private static IDialogService _dialogService;

        public static IDialogService DialogService
        {
            get { return _dialogService; }
        }

        public static void SetDialogService(IDialogService dialogService)
        {
            _dialogService = dialogService;
        }

        #region Waiting Dialogs
        public static WaitingDialogCollection WaitingDialogs
        {
            // Forwards to the static WaitingDialogCollection.WaitingDialogs on every read.
            get { return WaitingDialogCollection.WaitingDialogs; }
        }
        #endregion
        #endregion

        #region Regions
        private static IRegionManager _regionManager;

        public static IRegionManager Regions
        {
            get { return _regionManager; }
        }

        public static void SetRegionManager(IRegionManager regionManager)
        {
            _regionManager = regionManager;
        }
        #endregion

        #region File Handler
        #region File Types

        /// <summary>
        /// Creates a file type.
        /// </summary>
        /// <param name="fileClass"></param>
        /// <param name="label"></param>
        /// <param name="extension"></param>
        /// <param name="shortName"></param>
        /// <param name="defaultInitDirectory"></param>
        /// <param name="defaultLastPath"></param>
        /// <returns>Returns an <see cref="IFileType"/> object.</returns>
        public static IFileType CreateFileType(FileClasses fileClass, string label, string extension, string shortName, string defaultInitDirectory = null, string defaultLastPath = null)
        {
            // All arguments go straight to the FileType constructor. The two optional paths are
            // passed through as null when they are omitted.
            IFileType newFileType = new FileType(fileClass, label, extension, shortName, defaultInitDirectory, defaultLastPath);
            return newFileType;
        }
        #endregion
        #endregion

        #region Navigation Tree

        /// <summary>
        /// Creates a new (empty) <see cref="INavTreeItem"/> that confirms to <see cref="ITuningNavigationItem"/>
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="name"></param>
        /// <param name="header"></param>
        /// <param name="type"></param>
        /// <param name="statusVarID"></param>
        /// <param name="statusListID"></param>
        /// <param name="labelVarID"></param>
        /// <returns>An <see cref="INavTreeItem"/> object.</returns>
        public static INavTreeItem CreateNavTreeItem(IFirmware parent, string name, string header, NavItemTypes type, int statusVarID = -1, int statusListID = -1, int labelVarID = -1)
        {
            // The three ID arguments default to -1 and are forwarded as given. The result is a
            // TuningNavTreeItem exposed through the INavTreeItem interface.
            INavTreeItem newTreeItem = new TuningNavTreeItem(parent, name, header, type, statusVarID, statusListID, labelVarID);
            return newTreeItem;
        }

        /// <summary>
        /// Creates a new <see cref="ITuningNavigationItem"/> from a XML formatted Node.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="xmlNode"></param>
        /// <returns>An ITuningNavigationItem object.</returns>
        public static ITuningNavigationItem CreateTuningNavTreeItem(IValvarioFirmware parent, XmlNode xmlNode)
        {
            // Builds the same TuningNavTreeItem type as CreateNavTreeItem, but initialises it from
            // the XML node instead of from explicit values.
            ITuningNavigationItem newTreeItem = new TuningNavTreeItem(parent, xmlNode);
            return newTreeItem;
        }
        #endregion

        #region Units
        /// <summary>
        /// Read from UnitsCollection.GetUnits on every access.
        /// </summary>
        public static IUnitsCollection Units { get => UnitsCollection.GetUnits(); }

        public static IUnitsMode CreateUnitsMode(string key)
        {
            return new UnitsMode(key);
        }

        public static IUnitsType CreateUnitsType(string name, UnitsTypes unitsType, UnitsStandards defaultStandard = UnitsStandards.Metric)
        {
            return new UnitsType(name, unitsType, defaultStandard);
        }

        public static IUnit CreateUnit(int id, string name, string symbol = "", UnitsTypes type = UnitsTypes.None, UnitsStandards standard = UnitsStandards.Universal, int decimals = 0, double multA = 1.0, double offsetA = 0.0, double multB = 1.0, double offsetB = 0.0)
        {
            // Every argument, including the two multiplier/offset pairs and the decimals count, is
            // forwarded unchanged to the Unit constructor.
            return new Unit(id, name, symbol, type, standard, decimals, multA, offsetA, multB, offsetB);
        }
        #endregion

        #region Runtime
        public static IRuntime CreateRuntime(IFirmware parent, int id, string label, string abreviation, Valvario.Common.RuntimeTypes type, int statusListID = -1, int offset = 0, double mult = 1.0, int decimals = 0, string colour = "#FFFFFFFF", int floatPrescision = 0)
        {
            // Overload that takes explicit values. Every argument goes straight to the Runtime
            // constructor, so this overload always yields a plain Runtime and never a RuntimeCAN.
            IRuntime newRuntime = new Runtime(parent, id, label, abreviation, type, statusListID, offset, mult, decimals, colour, floatPrescision);
            return newRuntime;
        }

        #region Create From XML
        public static IRuntime CreateRuntime(IFirmware parent, XmlNode xmlNode)
        {
            IRuntime newRuntime = null;

            // Work around because of "if"s in Firmware.LoadRuntimes() that would throw exceptions when runtime should not be loaded.
            if (!xmlNode.AttributeToBool("Enabled", true))
            {
                // Enabled defaults to true, so only nodes that explicitly disable the runtime take
                // this branch. The label is logged at Debug level and the caller receives null.
                Logger.Log($"Skipping Disabled Runtime - {xmlNode.AttributeToString("Label")}", LogLevel.Debug);
                return null;
            }

            try
            {
                // The Type attribute picks the class: the CAN type yields RuntimeCAN, and any
                // other value yields Runtime.
                RuntimeTypes runtimeType = xmlNode.AttributeToEnum<RuntimeTypes>("Type");
                if (runtimeType == RuntimeTypes.CAN)
                    newRuntime = new RuntimeCAN(parent, xmlNode);
                else
                    newRuntime = new Runtime(parent, xmlNode);

                return newRuntime;
            }
            catch (Exception e)
            {
                // Exceptions from reading the type or from either constructor are logged at Error
                // and turned into a null return. Callers therefore get null for both disabled and
                // failed runtimes.
                Logger.Log(e, "Runtime creation failed.", LogLevel.Error);
                return null;
            }
        }

        #endregion
        #endregion

        #region Variables
        /// <summary>
        /// Covers fewer types than the XML overload. CanParameter, GpLogicConfig, Script and
        /// LoggingConfig have no branch here and fall through to the throw below. CANData items are
        /// also not added to the parent's CANParameters collection. Tables are always built with
        /// the fixed arguments 96 and 1024 passed to Table4D.
        /// </summary>
        public static IVariable CreateVariable(IValvarioFirmware parent, VariableTypes variableType, int id, string label)
        {
            IVariable variable = null;

            if (variableType == VariableTypes.UInt8)
                variable = new VariableType<byte>(parent, id, label);
            else if (variableType == VariableTypes.UInt16)
                variable = new VariableType<ushort>(parent, id, label);
            else if (variableType == VariableTypes.UInt32)
                variable = new VariableType<uint>(parent, id, label);
            else if (variableType == VariableTypes.Int16)
                variable = new VariableType<short>(parent, id, label);
            else if (variableType == VariableTypes.Int32)
                variable = new VariableType<int>(parent, id, label);
            else if (variableType == VariableTypes.Float32)
                variable = new VariableType<float>(parent, id, label);
            else if (variableType == VariableTypes.Table)
                variable = new Table4D(parent, id, label, 96, 1024);
            else if (variableType == VariableTypes.String)
                variable = new VariableString(parent, id, label, VariableTypes.String);
            else if (variableType == VariableTypes.Label)
                variable = new VariableLabel(parent, id, label);
            else if (variableType == VariableTypes.CANData)
                variable = new CANParameter(parent, id, label);

            // Any type without a branch leaves variable null. This overload throws in that case,
            // whereas the XML overload logs and returns null.
            if (variable != null)
                return variable;

            throw new Exception("Failed to create variable: Variable type " + variableType.ToString() + " does not exist.");
        }
        public static IVariable CreateVariable(IValvarioFirmware parent, XmlNode xmlNode, VariableTypes variableType)
        {
            // Each case builds the matching class from the XML node. Three cases also register the
            // new object with the parent firmware.
            switch (variableType)
            {
                case VariableTypes.UInt8:
                    return new VariableType<byte>(parent, xmlNode);
                case VariableTypes.UInt16:
                    return new VariableType<ushort>(parent, xmlNode);
                case VariableTypes.UInt32:
                    return new VariableType<uint>(parent, xmlNode);
                case VariableTypes.Int16:
                    return new VariableType<short>(parent, xmlNode);
                case VariableTypes.Int32:
                    return new VariableType<int>(parent, xmlNode);
                case VariableTypes.Float32:
                    return new VariableType<float>(parent, xmlNode);
                case VariableTypes.Table:
                    return new Table4D(parent, xmlNode);
                case VariableTypes.CANData:
                    CANParameter canParameter = new CANParameter(parent, xmlNode);
                    // A CANData variable is also added to the parent's CANParameters collection.
                    // If the parent or that collection is null, the variable is still returned but
                    // is not registered anywhere.
                    if (parent != null)
                        parent.CANParameters?.Add(canParameter);
                    return canParameter;
                case VariableTypes.CanParameter:
                    // The config object for a CanParameter goes into the same CANParameters
                    // collection as CANData variables, with the same null guards.
                    VariableCanParameterConfig canParameterConfig = new VariableCanParameterConfig(parent, xmlNode);
                    if (parent != null)
                        parent.CANParameters?.Add(canParameterConfig);
                    return canParameterConfig;
                case VariableTypes.String:
                    return new VariableString(parent, xmlNode, VariableTypes.String);
                case VariableTypes.Label:
                    return new VariableLabel(parent, xmlNode);
                case VariableTypes.GpLogicConfig:
                    return new VariableGpLogicConfig(parent, xmlNode);
                case VariableTypes.Script:
                    VariableScriptConfig variableScriptConfig = new VariableScriptConfig(parent, xmlNode);
                    // Script configs are registered in the parent's ScriptConfigs collection. They
                    // are skipped there if the parent or the collection is null.
                    if (parent != null)
                        parent.ScriptConfigs?.Add(variableScriptConfig);
                    return variableScriptConfig;
                case VariableTypes.LoggingConfig:
                    return new VariableLoggingConfig(parent, xmlNode);
                default:
                    // Unsupported types are logged at Error and yield null instead of an
                    // exception, so callers must check the result.
                    Logger.Log($"Variable type not supported: {variableType}", LogLevel.Error);
                    return null;
            }
        }
        #endregion

        #region CAN Frame
        public static CanFrame CreateCANFrame(IValvarioFirmware parent, XmlNode xmlNode)
        {
            // Each attribute is read with 0 as the fallback argument. All five values are then
            // handed to CanFrame.BuildCANFrame together with the parent firmware.
            int index = xmlNode.AttributeToInt("Index", 0, true);

            int seqPosVar = xmlNode.AttributeToInt("SeqPosVar", 0, true);
            int seqIDVar = xmlNode.AttributeToInt("SeqIDVar", 0, true);
            int byteOrderVar = xmlNode.AttributeToInt("ByteOrderVar", 0, true);
            int streamVar = xmlNode.AttributeToInt("StreamVar", 0, true);

            return CanFrame.BuildCANFrame(parent, index, seqPosVar, seqIDVar, byteOrderVar, streamVar);
        }
        #endregion

        #region Variables Group
        public static IVariablesGroup CreateVariablesGroup(IValvarioFirmware parentFirmware, XmlNode xmlNode)
        {
            // Cloning a VariablesGroup.
            string cloneName = xmlNode.AttributeToString("Clone");
            // A Clone attribute with data switches to copying an existing group. Otherwise the
            // node itself defines a new group.
            if (cloneName.HasData())
                return CloneVariablesGroup(parentFirmware, xmlNode);

            // Create a regular VariablesGroup.
            return new VariablesGroup(parentFirmware, xmlNode);
        }

        private static IVariablesGroup CloneVariablesGroup(IValvarioFirmware parentFirmware, XmlNode varGroupNode)
        {
            // Reads the name of the group to copy from the Clone attribute; this is the only path
            // that reaches this method.
            string cloneName = varGroupNode.AttributeToString("Clone", "", true);
            string varGroupName = varGroupNode.AttributeToString("Name");
            // When the node has no Name, a name is built from the parent node. Example: a parent
            // Name of "Outputs" and Clone="Channel" give "Outputs_Channel". With no parent node
            // the result is "Clone_Channel".
            if (!varGroupName.HasData())
            {
                string parentNodeName = "Clone";
                XmlNode parentNode = varGroupNode.ParentNode;
                if (parentNode != null)
                    parentNodeName = parentNode.AttributeToString("Name", parentNodeName, false);
                //create in form: "ParentNodeName_CloneName"
                varGroupName = parentNodeName + "_" + cloneName;
            }

            string visibilityString = varGroupNode.AttributeToString("Visibility");

            // The source group is looked up by name in the parent firmware, so it can only be
            // found if it was registered there before this node is read.
            IVariablesGroup cloneGroup = parentFirmware.FindVariablesGroup(cloneName);

            IVariablesGroup newGroup = new VariablesGroup(parentFirmware, varGroupName, cloneGroup);
            // Visibility is taken from the cloning node and overrides whatever the constructor
            // set, so a clone can differ in visibility from its source.
            newGroup.VisibilityString = visibilityString;
            return newGroup;
        }
        #endregion

        #region Variable Reference
        public static IVariableReference CreateVariableReference(IValvarioFirmware parent, IVariablesGroup parentVariablesGroup, XmlNode xmlNode)
        {
            return new VariableReference(parent, parentVariablesGroup, xmlNode);
        }

        public static IVariableReference CloneVariableReference(IValvarioFirmware parentFirmware, IVariablesGroup parentVariablesGroup, IVariableReference copyFrom)
        {
            IVariableReference retVariableReference = null;
            try
            {
                // Copies the reference into the given group. If construction throws, the failure
                // is logged at Warning with the source's VariableID and the method returns null
                // instead of the exception.
                retVariableReference = new VariableReference(parentFirmware, parentVariablesGroup, copyFrom);
            }
            catch (Exception e)
            {
                Logger.Log(e, $"Failed to clone Variable Reference with Variable ID: {copyFrom.VariableID}.", LogLevel.Warning);
                retVariableReference = null;
            }
            return retVariableReference;
        }

        #endregion

        #region Enum List
        public static IEnumList CreateEnumList(int id, string name)
        {
            return new EnumList(id, name);
        }

        public static IEnumList CreateEnumList(IFirmware firmware, XmlNode xmlNode)
        {
            return new EnumList(xmlNode);
        }

        public static IEnumItem CreateEnumItem(IEnumList parentList, long value, string label, string colour = null)
        {
            return new EnumItem(parentList, value, label, colour);
        }

        public static IEnumItem CreateEnumItem(IEnumList parentList, XmlNode xmlNode)
        {
            return new EnumItem(parentList, xmlNode);
        }

        public static IEnumList CreateBoolList()
        {
            // Builds a list with id 0 named "Bool" that holds exactly two items: value 0 labelled
            // OFF and value 1 labelled ON.
            IEnumList boolList = Factory.CreateEnumList(0, "Bool");
            // The 3rd arguments are the display names of the enumlist.
            boolList.AddEnumItem(Factory.CreateEnumItem(boolList, 0, "OFF"), false);
            boolList.AddEnumItem(Factory.CreateEnumItem(boolList, 1, "ON"), false);
            return boolList;
        }
        #endregion

        #region Device
        public static IValvarioDevice CreateDevice(DeviceTypes deviceType, int revision = -1, int baseAddress = -1)
        {
            // Constants are looked up before the switch. An unknown device type therefore throws
            // here, while a type that has constants but no case below is logged and returns null.
            DeviceConstants constants = Devices.GetDeviceConstants(deviceType);
            if (constants == null)
                throw new Exception("Failed to find device constants: Device type does not exist.");

            IValvarioDevice newDevice = null;
            switch (deviceType)
            {
                case DeviceTypes.uPDM4:
                    // Revision 2 or higher selects uPDM4v2; anything lower, including the default
                    // -1, selects uPDM4v1. For example, revision 2 gives uPDM4v2 and revision 1
                    // gives uPDM4v1. Both receive baseAddress.
                    if (revision >= 2)
                    {
                        uPDM4v2 updm4 = new uPDM4v2(constants.ID, constants.Name, constants.Abbreviation, constants.RootPath, constants.FirmwareExtension, baseAddress);
                        newDevice = updm4;
                    }
                    else
                    {
                        uPDM4v1 updm4v1 = new uPDM4v1(constants.ID, constants.Name, constants.Abbreviation, constants.RootPath, constants.FirmwareExtension, baseAddress);
                        newDevice = updm4v1;
                    }
                break;
                case DeviceTypes.PraetorPTC:
                    #region MTC New Device
                    // For this device type both revision and baseAddress are ignored; the last
                    // argument is fixed at 1.
                    Mtc mtc = new Mtc(constants.ID, constants.Name, constants.Abbreviation,  constants.RootPath, constants.FirmwareExtension, 1); // 1'st versioin is the one that exists only
                    newDevice = mtc;
                    #endregion
                    break;
                case DeviceTypes.MVIC:
                    // For this device type revision and baseAddress are ignored; the fixed values
                    // -1 and 1 are passed instead.
                    Mvic mvic = new Mvic(constants.ID, constants.Name, constants.Abbreviation,  constants.RootPath, constants.FirmwareExtension, -1, 1);
                    newDevice = mvic;
                break;
            }

            // Reached only when constants exist but the type has no case in the switch. The
            // failure is logged and null is returned rather than thrown.
            if (newDevice == null)
                Logger.Log($"Failed to create device: Device type {deviceType} does not exist.", LogLevel.Error);

            return newDevice;
        }
        #region Device Signature
        public static IDeviceSignature CreateDeviceSignature(DeviceTypes deviceType, int revision, int baseAddress = -1)
        {
            // Only these three device types produce a signature; any other type returns null. Each
            // branch fills in the constants, a localised description, the connection type and a
            // newly created device. The connection type is Ethernet for PraetorPTC and CAN for the
            // other two.
            if (deviceType == DeviceTypes.PraetorPTC)
            {
                DeviceSignature newSignature = new DeviceSignature();
                newSignature.Constants = Devices.GetDeviceConstants(DeviceTypes.PraetorPTC);
                newSignature.Description = Core.Languages.StringsGeneral.DeviceDescriptionPraetorPTC;
                newSignature.ConnectionType = ConnectionTypes.Ethernet;
                newSignature.Device = CreateDevice(DeviceTypes.PraetorPTC, revision);
                return newSignature;
            }
            else if (deviceType == DeviceTypes.uPDM4)
            {
                DeviceSignature newSignature = new DeviceSignature();
                newSignature.Constants = Devices.GetDeviceConstants(DeviceTypes.uPDM4);
                newSignature.Description = Core.Languages.StringsGeneral.DeviceDescriptionuPDM4;
                newSignature.ConnectionType = ConnectionTypes.CAN;
                // Only the uPDM4 branch forwards baseAddress. Its revision decides between the v1
                // and v2 classes inside CreateDevice.
                newSignature.Device = CreateDevice(DeviceTypes.uPDM4, revision, baseAddress);
                return newSignature;
            }
            else if (deviceType == DeviceTypes.MVIC)
            {
                DeviceSignature newSignature = new DeviceSignature();
                newSignature.Constants = Devices.GetDeviceConstants(DeviceTypes.MVIC);
                newSignature.Description = Core.Languages.StringsGeneral.DeviceDescriptionMVIC;
                newSignature.ConnectionType = ConnectionTypes.CAN;
                newSignature.Device = CreateDevice(DeviceTypes.MVIC, revision);
                return newSignature;
            }

            return null;
        }

        public static List<IDeviceSignature> CreateDeviceSignatures()
        {
            List<IDeviceSignature> signatureList = new List<IDeviceSignature>();

            // Signatures are added in a fixed order: PraetorPTC, uPDM4 revision 2, uPDM4 revision
            // 1, then MVIC, for at most four entries. Null results are skipped. An exception
            // thrown by CreateDevice for missing constants is not caught here.
            IDeviceSignature ptcSignature = CreateDeviceSignature(DeviceTypes.PraetorPTC, 1);
            if (ptcSignature != null)
                signatureList.Add(ptcSignature);

            // uPDM4 is requested twice, with revisions 2 and 1, so the list holds one signature
            // for each hardware class.
            IDeviceSignature updm4Signature = CreateDeviceSignature(DeviceTypes.uPDM4, 2);
            if (updm4Signature != null)
                signatureList.Add(updm4Signature);
            updm4Signature = CreateDeviceSignature(DeviceTypes.uPDM4, 1);
            if(updm4Signature != null)
                signatureList.Add(updm4Signature);

            IDeviceSignature mvicSignature = CreateDeviceSignature(DeviceTypes.MVIC, 1);
            if (mvicSignature != null)
                signatureList.Add(mvicSignature);

            return signatureList;
        }
        #endregion
        #region Device Constants
        /// <summary>
        /// Create a list of device constants.
        /// </summary>
        /// <returns>Returns the list of device constants.</returns>
        public static List<DeviceConstants> CreateDeviceConstants()
        {
            List<DeviceConstants> constantsList = new List<DeviceConstants>();

            // A new list with these three entries is built on every call, so changes a caller
            // makes to the returned list do not affect later calls.
            constantsList.Add(new DeviceConstants(197, "MTC", "mtc", "mtc", "mdef", "mtcfw"));
            constantsList.Add(new DeviceConstants(150, "μPDM4", "updm4", "updm4", "mdef", "updm4fw"));
            constantsList.Add(new DeviceConstants(160, "MVIC", "mvic", "mvic", "mdef", "mvicfw"));

            return constantsList;
        }
        #endregion
        #endregion

        #region Firmware
        public static IValvarioFirmware CreateValvarioFirmware(IValvarioDevice parentDevice, int major, int minor, int revision, int build, bool beta = false)
        {
            // Forwards the four version numbers and the beta flag, which defaults to false, to
            // ValvarioFirmware.
            return new ValvarioFirmware(parentDevice, major, minor, revision, build, beta);
        }
        #endregion

        #region CAN Network
        public static ICanNetwork CreateCanNetwork(string name = "")
        {
            // An omitted name reaches CanNetwork as an empty string, not null.
            ICanNetwork newNetwork = new CanNetwork(name);
            return newNetwork;
        }

        public static ICanNetwork CreateCanNetwork(XmlNode canNode)
        {
            ICanNetwork newNetwork = new CanNetwork(canNode);
            return newNetwork;
        }

        public static ICanNetworkItem CreateCanNetworkItem(XmlNode canNode, ICanNetwork parentNetwork)
        {
            // ItemType defaults to Network when it is absent. Only Node and Message produce items,
            // so Network or any other value returns null.
            CanNetworkItemTypes itemType = canNode.AttributeToEnum<CanNetworkItemTypes>("ItemType", CanNetworkItemTypes.Network);
            if (itemType == CanNetworkItemTypes.Node)
                return new CanNetworkNode(canNode, parentNetwork);
            if (itemType == CanNetworkItemTypes.Message)
                return new CanNetworkMessage(canNode, parentNetwork);
            return null;
        }
        #endregion

        #region Data Logging
        public static DataLogging DataLogger
        {
            get { return DataLogging.Instance(); }
        }

        /// <summary>
        /// Creates a new (empty) LogFile object.
        /// </summary>
        /// <returns>A LogFile object.</returns>
        public static LogFile CreateLogFile(string filePath, DataLogFileTypes logFileType = DataLogFileTypes.ValvarioLogFile, IDevice device = null)
        {
            DeviceTypes devType = DeviceTypes.None;
            // Without a device, the log file's DeviceType stays DeviceTypes.None.
            if (device != null)
                devType = device.DeviceType;
            LogFile newLogFile = null;
            try
            {
                // Only exceptions from LogFile's constructor or property initialiser are caught.
                // They are logged at Error and the method returns null.
                newLogFile = new LogFile(filePath)
                {
                    LogFileType = logFileType,
                    DeviceType = devType
                };
                return newLogFile;
            }
            catch (Exception e)
            {
                Logger.Log(e, "Error creating log file", LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Create a series of logging data points.
        /// </summary>
        /// <param name="targetAbbreviation">The abbreviation of the runtime that the series represents.</param>
        /// <param name="targetId">The ID of the runtime that the series represents.</param>
        /// <param name="seriesName">The name of the series</param>
        /// <param name="isFastSeries">[Optional] Flag whether the series is for a fast runtime. Default is false.</param>
        /// <returns>An ILoggingDataSeries that contains the series.</returns>
        public static ILoggingDataSeries CreateLoggingSeries(string targetAbbreviation, int targetId, string seriesName, bool isFastSeries = false)
        {
            ILoggingDataSeries newLoggingDataSeries = null;
            // Fast series use IndexedLoggingDataSeries and other series use LoggingDataSeries.
            // Both then receive the same three target and name properties.
            if (isFastSeries)
            {
                newLoggingDataSeries = new IndexedLoggingDataSeries();
            }
            else
            {
                newLoggingDataSeries = new LoggingDataSeries();
            }
            newLoggingDataSeries.TargetRuntimeAbbreviation = targetAbbreviation;
            newLoggingDataSeries.TargetRuntimeId = targetId;
            newLoggingDataSeries.SeriesName = seriesName;
            return newLoggingDataSeries;
        }

        public static LoggingLayout CreateLoggingLayout(XmlNode layoutNode)
        {
            // LoggingLayout reads its settings from the XML node. Unlike tabs, views and charts,
            // it is built here and not by the UI factory.
            LoggingLayout newDataLoggingLayout = new LoggingLayout(layoutNode);
            return newDataLoggingLayout;
        }

        public static ILoggingTab CreateLoggingTab(XmlNode tabNode, ILoggingLayout parentLayout)
        {
            // Tabs, views and charts are UI objects, so each of these creators forwards to the
            // registered UI factory. They all throw if SetUiFactory has not run.
            return UiFactory.CreateLoggingTab(tabNode, parentLayout);
        }

        public static ILoggingTab CreateLoggingTab(int id, ILoggingLayout parentLayout, string header = "New Tab")
        {
            return UiFactory.CreateLoggingTab(id, parentLayout, header);
        }

        public static ILoggingView CreateLoggingView(XmlNode viewNode, ILoggingLayout parentLayout, ILoggingLayoutItem parent)
        {
            return UiFactory.CreateLoggingView(viewNode, parentLayout, parent);
        }

        public static ILoggingView CreateLoggingView(ILoggingLayout parentLayout, ILoggingLayoutItem parent)
        {
            return UiFactory.CreateLoggingView(parentLayout, parent);
        }

        public static ILoggingChart CreateLoggingChart(XmlNode chartNode, ILoggingLayout parentLayout, ILoggingLayoutItem parent)
        {
            return UiFactory.CreateLoggingChart(chartNode, parentLayout, parent);

        }

        public static ILoggingChart CreateLoggingChart(DataLoggingChartTypes chartType, ILoggingLayout parentLayout, ILoggingLayoutItem parent)
        {
            return UiFactory.CreateLoggingChart(chartType, parentLayout, parent);
        }
        #endregion

        #region Gauges
        /// <summary>
        /// Creates a new (preset) GaugesLayout object.
        /// </summary>
        /// <param name="layoutNode">An XML node that contains the intialization values for the layout defined in XML.</param>
        /// <returns>A new GaugesLayout object.</returns>
        public static GaugesLayout CreateGaugesLayout(XmlNode layoutNode)
        {
            // The layout is created in core code from the XML node. Its tabs and gauges come from
            // the UI factory through the methods below.
            GaugesLayout newGaugesLayout = new GaugesLayout(layoutNode);
            return newGaugesLayout;
        }

        /// <summary>
        /// Creates a new (emptied) GaugesLayout object.
        /// </summary>
        /// <returns>A new GaugesLayout object.</returns>
        public static GaugesLayout CreateGaugesLayout(string name)
        {
            GaugesLayout gaugesLayout = new GaugesLayout(name);
            return gaugesLayout;
        }

        /// <summary>
        /// Creates a new (preset) IGaugeTab object.
        /// </summary>
        /// <param name="parentLayout">The GaugesLayout object the GaugeTab will be apart of.</param>
        /// <param name="gaugeTab">An XML node that contains the intialization values for the GaugeTab defined in XML.</param>
        /// <returns>A new IGaugeTab object.</returns>
        public static IGaugeTab CreateGaugeTab(GaugesLayout parentLayout, XmlNode gaugeTab)
        {
            // Gauge tabs and gauges are forwarded to the UI factory in the same way as the logging
            // items, with the same requirement that SetUiFactory has run.
            return UiFactory.CreateGaugeTab(parentLayout, gaugeTab);
        }

        /// <summary>
        /// Creates a new (emptied) IGaugeTab object.
        /// </summary>
        /// <param name="parentLayout">The GaugesLayout object the GaugeTab will be apart of.</param>
        /// <param name="header">The GaugeTab's header label.</param>
        /// <returns>A new empty IGaugeTab object.</returns>
        public static IGaugeTab CreateGaugeTab(GaugesLayout parentLayout, string header)
        {
            return UiFactory.CreateGaugeTab(parentLayout, header);
        }

        public static IGauge CreateGauge(IGaugeTab parentTab, XmlNode gaugeNode)
        {
            return UiFactory.CreateGauge(parentTab, gaugeNode);
        }

        public static IGauge CreateGauge(IGaugeTab parentTab, GaugeTypes gaugeType, string title, double top = 5.0, double left = 5.0)
        {
            // top and left default to 5.0 and are forwarded unchanged together with the type and
            // title.
            return UiFactory.CreateGauge(parentTab, gaugeType, title, top, left);

        }
        #endregion

        public static void RunProcess(string process, string args = null)
        {
            try
            {
                // Args with data use the two-argument Process.Start; null or empty args start the
                // process without arguments. Start failures are logged at Warning and not
                // rethrown.
                if (args.HasData())
                    Process.Start(process, args);
                else
                    Process.Start(process);
            }
            catch (Exception e)
            {
                Logger.Log(e, $"Failed to start process: \"{process}\" Args: \"{args}\"", LogLevel.Warning);
            }
        }
        public static void RunWebBrowser(string target)
        {
            try
            {
                // With UseShellExecute set to true, the operating system shell opens the target. A
                // URL or a document path is therefore handed to its associated application instead
                // of being run as an executable.
                var psi = new System.Diagnostics.ProcessStartInfo(target)
                {
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception noBrowser)
            {
                // Only a Win32Exception carrying this exact error code is logged, and then only
                // its message. Any other Win32Exception is caught here without being logged.
                if (noBrowser.ErrorCode == -2147467259)
                    Logger.Log(noBrowser.Message, LogLevel.Warning);
            }
            catch (Exception e)
            {
                // Every other exception is logged at Warning together with the target, and the
                // method returns normally.
                Logger.Log(e, "Failed to show browser: \"" + target + "\"", LogLevel.Warning);
            }
        }

        public static void ShutdownUserInterface()
        {
            // Forwarded to the UI factory, so this throws if SetUiFactory was never called.
            UiFactory.ShutdownUserInterface();
        }
    }
}
