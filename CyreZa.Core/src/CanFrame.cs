/*
 * Models one CAN frame's layout for editing against four device variables: stream, multiplex
 * position, multiplex ID and byte order. While no edit is pending, each property reads its live
 * variable. Once an edit differs from the device, ApplyRequired is set and every property shows
 * its own field instead. UpdateDevice writes the fields back and clears the flag. The parameter
 * list is built from firmware parameters whose ParentFrameId matches Index, and adding or removing
 * a parameter updates that link. The static events tell frame drawings when the layout or the
 * selection changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Linq;
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;

namespace CyreZa.Core;
public class CanFrame : BindableBase, IXmlReadWritable
{
    /// <summary>
    /// These four variables back the frame settings. Any of them may be null; the matching getter
    /// then yields 0, and the write-back and XML attribute for it are skipped.
    /// </summary>
    private IVariable _varStream;
    private IVariable _varMultiplexPos;
    private IVariable _varMultiplexID;
    private IVariable _varByteOrder;

    private ICanParameter _selectedParameter;
    private ObservableCollection<ICanParameter> _parameters;
    /// <summary>
    /// Pending edit values. Every getter returns these instead of the variables whenever
    /// ApplyRequired is set.
    /// </summary>
    private int _streamIndex;
    private int _multiplexPos;
    private int _multiplexID;
    private int _byteOrder;

    /// <summary>
    /// Global event when the frame changes (Format) and to notify when each frame needs re-drawn
    /// </summary>
    public static event EventHandler<CANFrameEventArgs> FrameChanged;
    /// <summary>
    /// Raised only when SelectedParameter actually changes to a different object.
    /// </summary>
    public static event EventHandler<CANFrameEventArgs> SelectedParameterChanged;


    public int Index { get; private set; }

    /// <summary>
    /// Counts every frame in the current firmware. The result is 0 when there is no device, no
    /// Valvario firmware or no frame list.
    /// </summary>
    public static int TotalFrames
    {
        get
        {
            int count = 0;
            if (Factory.AppController.CurrentDevice?.Firmware is IValvarioFirmware firmware)
            {
                if (firmware.CANFrames != null)
                {
                    count = firmware.CANFrames.Count;
                }
            }

            return count;
        }
    }

    /// <summary>
    /// A frame whose StreamIndex is 0 counts as free. For example, 10 frames with 3 on stream 0
    /// give 3 available, and UsedFrames then gives 7.
    /// </summary>
    public static int AvailableFrames
    {
        get
        {
            int count = 0;
            if (Factory.AppController.CurrentDevice?.Firmware is IValvarioFirmware firmware)
            {
                if (firmware.CANFrames != null)
                {
                    foreach (var item in firmware.CANFrames)
                    {
                        if (item.StreamIndex == 0)
                        {
                            count++;
                        }
                    }
                }
            }

            return count;

        }
    }

    public static int UsedFrames
    {
        get
        {
            return TotalFrames - AvailableFrames;
        }

    }

    public string Label
    {
        get { return $"{Languages.StringsGeneral.Frame} {this.MultiplexID}"; }
    }

    /// <summary>
    /// One pending edit switches all four getters to their fields, not only the edited one.
    /// LoadFrameVariables must therefore have filled the fields first, or unedited settings show 0.
    /// </summary>
    public int StreamIndex
    {
        get
        {
            if (ApplyRequired)
            {
                return _streamIndex;
            }
            else
            {
                if (null != _varStream)
                {
                    return (int)_varStream.RawValue;
                }
            }

            return 0;
        }

        set
        {
            // The value is stored before the comparison. Setting a value back to what the device
            // holds does not clear ApplyRequired.
            SetProperty<int>(ref _streamIndex, value);

            if (null != _varStream)
            {
                if ((int)_varStream.RawValue != _streamIndex)
                {
                    ApplyRequired = true;
                }
            }
        }
    }

    public int MultiplexPos
    {
        get
        {
            if (ApplyRequired)
            {
                return _multiplexPos;
            }
            else
            {
                if (null != _varMultiplexPos)
                {
                    return (int)_varMultiplexPos.RawValue;
                }
            }

            return 0;
        }

        set
        {
            SetProperty<int>(ref _multiplexPos, value);

            if (null != _varMultiplexPos)
            {
                if ((int)_varMultiplexPos.RawValue != _multiplexPos)
                {
                    ApplyRequired = true;
                }
            }

            // HasMultiplexID depends on the position, and the event lets frame drawings redraw.
            RaisePropertyChanged("HasMultiplexID");
            FrameChanged?.Invoke(this, new CANFrameEventArgs(this));
        }
    }

    public int MultiplexID
    {
        get
        {
            if (ApplyRequired)
            {
                return _multiplexID;
            }
            else
            {
                if (null != _varMultiplexID)
                {
                    return (int)_varMultiplexID.RawValue;
                }
            }

            return 0;
        }

        set
        {
            // Values are clamped to 0..255 before storing, so 300 is stored as 255. Notifications,
            // the flag and the event fire only when the stored value actually changes.
            if (SetProperty<int>(ref _multiplexID, value.LimitToRange(0, 255)))
            {
                RaisePropertyChanged("Label");

                if (null != _varMultiplexID)
                {
                    if ((int)_varMultiplexID.RawValue != _multiplexID)
                    {
                        ApplyRequired = true;
                    }
                }
                FrameChanged?.Invoke(this, new CANFrameEventArgs(this));
            }


        }
    }

    /// <summary>
    /// Reads the field rather than the property, so it reflects LoadFrameVariables or the last
    /// edit. A position of 0 means the frame has no multiplex byte.
    /// </summary>
    public bool HasMultiplexID
    {
        get
        {
            if (this._multiplexPos > 0)
            {
                return true;
            }

            return false;
        }
    }

    public int ByteOrder
    {
        get
        {
            if (ApplyRequired)
            {
                return _byteOrder;
            }
            else
            {
                if (null != _varByteOrder)
                {
                    return (int)_varByteOrder.RawValue;
                }
            }

            return 0;
        }

        set
        {
            SetProperty<int>(ref _byteOrder, value);

            if (null != _varByteOrder)
            {
                if ((int)_varByteOrder.RawValue != _byteOrder)
                {
                    ApplyRequired = true;
                }
            }
        }
    }

    public ObservableCollection<ICanParameter> Parameters
    {
        get { return this._parameters; }
    }

    public ICanParameter SelectedParameter
    {
        get { return _selectedParameter; }
        set
        {
            if (this.SetProperty(ref _selectedParameter, value))
            {
                SelectedParameterChanged?.Invoke(this, new CANFrameEventArgs(this));
            }
        }
    }

    public bool ApplyRequired { get; protected set; }

    /// <summary>
    /// Depends on the global count of unassigned parameters, not on anything in this frame.
    /// </summary>
    public bool CanAddParameters
    {
        get
        {
            if (CANParameter.AvailableParameters > 0)
            {
                return true;
            }

            return false;
        }
    }

    public bool CanDeleteParameters
    {
        get
        {
            if (this.Parameters.Count > 0)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Builds one flag word per bit of the frame for drawing. The flags are 1 for occupied, 2 for
    /// the multiplex byte, 8 for the selected parameter, 0x10 for overlap and 0x20 for extending
    /// past the end.
    /// </summary>
    public int[] BitUseageFlags
    {
        get
        {
            // 8 bits in 8 bytes
            int[] usedBits = new int[this.MaxLength * 8];

            // Set the multiplex position as in use - BUT ignore invalid values.
            if ((MultiplexPos > 0) && (MultiplexPos <= 8))
            {
                // Positions 1..8 map to whole bytes; for example, position 3 marks bits 16 to 23.
                int start = InputExtensions.LimitToRange((MultiplexPos - 1) * 8, 0, usedBits.Length - 1);
                // The end is clamped to the array length, and the loop excludes it, so position 8
                // marks bits 56 to 63.
                int end = InputExtensions.LimitToRange(start + 8, 0, usedBits.Length);

                for (int i = start; i < end; i++)
                {
                    // 1 == used, 2 = mux pos
                    usedBits[i] = usedBits[i] | 2 | 1;
                }
            }

            // Parameters are processed in collection order. Overlap is flagged only on a bit
            // visited a second time, which includes bits already taken by the multiplex byte.
            foreach (ICanParameter param in Parameters)
            {
                for (int i = param.StartBit; i < param.StartBit + param.Length; i++)
                {
                    // Out-of-range bits are clamped onto the last or first index. StartBit 60 with
                    // Length 8 gives indices 60 to 63, then 63 four more times. Bit 63 also gains
                    // 0x10 from those repeat visits.
                    int limit = InputExtensions.LimitToRange(i, 0, usedBits.Length - 1);
                    if (SelectedParameter == param)
                    {
                        usedBits[limit] = usedBits[limit] | 8; // Selected marker
                    }
                    if ((usedBits[limit] & 1) == 1)
                    {
                        usedBits[limit] = usedBits[limit] | 0x10; // Overlap error
                    }

                    usedBits[limit] = usedBits[limit] | 1;  // occupied marker

                    // This test is made for the whole parameter, so every bit it covers gets 0x20,
                    // not only the bits past the end. In the StartBit 60 example, all eight visits
                    // set it.
                    if ((param.StartBit + param.Length - 1) >= usedBits.Length)
                    {
                        usedBits[limit] = usedBits[limit] | 0x20; // Extends Past end error
                    }
                }

            }

            return usedBits;
        }
    }

    public DelegateCommand CommandAddParameter { get; }

    public DelegateCommand CommandDeleteParameter { get; }

    public DelegateCommand CommandClearParameters { get; }

    public int MaxLength { get; protected set; } = 8;

    /// <summary>
    /// Stores the variables without reading them, so the fields stay 0 until LoadFrameVariables
    /// runs. The commands bind to the parameterless private AddParameter and RemoveParameter.
    /// </summary>
    public CanFrame(int index, IVariable varSeqPos, IVariable varSeqID, IVariable varByteOrder, IVariable varStream)
    {
        this.Index = index;
        this._varMultiplexPos = varSeqPos;
        this._varMultiplexID = varSeqID;
        this._varByteOrder = varByteOrder;
        this._varStream = varStream;
        this._parameters = new ObservableCollection<ICanParameter>();

        this.CommandAddParameter = new DelegateCommand(this.AddParameter);
        this.CommandDeleteParameter = new DelegateCommand(this.RemoveParameter);
        this.CommandClearParameters = new DelegateCommand(this.ClearParameters);

    }

    /// <summary>
    /// Copies device values into the edit fields, empties the parameter list and clears
    /// ApplyRequired. FindParameters has to follow to fill the list again.
    /// </summary>
    public void LoadFrameVariables()
    {
        if (null != this._varStream)
        {
            _streamIndex = (int)_varStream.RawValue;
        }
        if (null != _varMultiplexPos)
        {
            _multiplexPos = (int)_varMultiplexPos.RawValue;
        }
        if (null != _varMultiplexID)
        {
            _multiplexID = (int)_varMultiplexID.RawValue;
        }
        if (null != _varByteOrder)
        {
            _byteOrder = (int)_varByteOrder.RawValue;
        }

        this.Parameters.Clear();
        ApplyRequired = false;
    }

    /// <summary>
    /// Rebuilds the list from firmware parameters whose ParentFrameId equals this frame's Index. A
    /// null firmware leaves the list empty.
    /// </summary>
    public void FindParameters(IValvarioFirmware firmware)
    {
        this.Parameters?.Clear();

        if (null == firmware)
        {
            return;
        }

        foreach (var parameter in firmware.CANParameters)
        {
            if (parameter.ParentFrameId == this.Index)
            {
                this.Parameters?.Add(parameter as ICanParameter);
            }
        }

        RaisePropertyChanged("Parameters");
        FrameChanged?.Invoke(this, new CANFrameEventArgs(this));
    }

    /// <summary>
    /// Returns false without changes for a null or already present parameter. Otherwise it claims
    /// the parameter by setting ParentFrameId to Index; the private AddParameter ORs this result
    /// into ApplyRequired.
    /// </summary>
    public bool AddParameter(ICanParameter parameter)
    {
        if (parameter == null)
        {
            return false;
        }

        if (this.Parameters == null)
        {
            return false;
        }

        if (this.Parameters.Contains(parameter))
        {
            return false;
        }

        parameter.ParentFrameId = this.Index;
        this.Parameters.Add(parameter as ICanParameter);

        RaisePropertyChanged("Parameters");
        RaisePropertyChanged("CanAddParameters");
        RaisePropertyChanged("CanDeleteParameters");
        FrameChanged?.Invoke(this, new CANFrameEventArgs(this));

        return true;
    }


    /// <summary>
    /// Command handler. It takes the first firmware parameter with ParentFrameId 0, meaning
    /// unassigned, then asks the user for a runtime. The runtime list depends on whether the frame
    /// sits on a receive stream.
    /// </summary>
    private void AddParameter()
    {
        ICanParameter selectableParam = null;

        if (Factory.AppController.CurrentDevice?.Firmware is IValvarioFirmware firmware)
        {
            foreach (var parameter in firmware.CANParameters)
            {
                if (parameter.ParentFrameId == 0)
                {
                    selectableParam = parameter as ICanParameter;
                    break;
                }
            }

        }

        if (null != selectableParam)
        {
            // Show a list of Parameters/runtimes (need a list of runtimes).
            bool receiveStream = IsOnReceiveStream();

            IEnumList paramList = Factory.AppController.CurrentDevice?.Firmware?.Runtimes?.GetRuntimeList(receiveStream);
            if (null != paramList)
            {
                long selection = Factory.Dialogs.SelectValue(Languages.StringsGeneral.SelectRuntime, paramList, 0);
                // The dialog starts at 0, and a result of 0 or less adds nothing.
                if (selection > 0)
                {
                    selectableParam.ChannelId = (int)selection;
                    ApplyRequired |= this.AddParameter(selectableParam);
                    this.SelectedParameter = selectableParam;
                }
            }
        }


    }

    /// <summary>
    /// Mirror of AddParameter. Resetting ParentFrameId to 0 returns the parameter to the unassigned
    /// pool that the add command draws from.
    /// </summary>
    public bool RemoveParameter(ICanParameter parameter)
    {
        if (parameter == null)
        {
            return false;
        }

        if (this.Parameters == null)
        {
            return false;
        }

        if (false == this.Parameters.Contains(parameter))
        {
            return false;
        }

        parameter.ParentFrameId = 0;
        this.Parameters.Remove(parameter);

        RaisePropertyChanged("Parameters");
        RaisePropertyChanged("CanAddParameters");
        RaisePropertyChanged("CanDeleteParameters");
        FrameChanged?.Invoke(this, new CANFrameEventArgs(this));

        return true;
    }

    /// <summary>
    /// Needs a selected parameter, a firmware and the user's confirmation. It then clears the
    /// channel, removes the parameter and deselects it.
    /// </summary>
    private void RemoveParameter()
    {
        if (this.SelectedParameter == null)
        {
            return;
        }

        var firmware = Factory.AppController.CurrentDevice?.Firmware;
        if (firmware == null)
        {
            return;
        }

        var result = Factory.Dialogs.AskQuestion("Delete Parameter", Languages.StringsGeneral.DeleteParameterFromFrame, "OK", "Cancel");
        if (result)
        {
            this.SelectedParameter.ChannelId = 0;
            ApplyRequired |= this.RemoveParameter(this.SelectedParameter);
            this.SelectedParameter = null;
        }
    }

    /// <summary>
    /// Releases each parameter to unassigned with no channel, skipping null entries. It then
    /// empties the list and the selection.
    /// </summary>
    public void ClearParameters()
    {
        if (null == this.Parameters)
        {
            return;
        }

        foreach (var param in this.Parameters)
        {
            if (null != param)
            {
                param.ParentFrameId = 0;
                param.ChannelId = 0;
            }
        }

        this.Parameters.Clear();
        RaisePropertyChanged("Parameters");
        this.SelectedParameter = null;
    }

    /// <summary>
    /// Builds a new CAN Frame from a set of variables on the device
    /// </summary>
    /// <param name="firmware"></param>
    /// <param name="index"></param>
    /// <param name="seqPos"></param>
    /// <param name="seqID"></param>
    /// <param name="byteOrer"></param>
    /// <param name="stream"></param>
    /// <returns></returns>
    public static CanFrame BuildCANFrame(IValvarioFirmware firmware, int index, int seqPos, int seqID, int byteOrer, int stream)
    {
        // All four variables must exist; the first ID not found makes the method return null
        // instead of a partial frame.
        IVariable varSeqPos = firmware.FindVariableByID(seqPos);
        if (null == varSeqPos)
        {
            return null;
        }

        IVariable varSeqID = firmware.FindVariableByID(seqID);
        if (null == varSeqID)
        {
            return null;
        }

        IVariable varByteOrder = firmware.FindVariableByID(byteOrer);
        if (null == varByteOrder)
        {
            return null;
        }

        IVariable varStream = firmware.FindVariableByID(stream);
        if (null == varStream)
        {
            return null;
        }

        return new CanFrame(index, varSeqPos, varSeqID, varByteOrder, varStream);
    }

    /// <summary>
    /// True only when StreamIndex is positive and equals the raw value, within 1..128, of some
    /// variable marked ReceiveStream. For example, StreamIndex 3 and a receive stream variable
    /// holding 3 give true.
    /// </summary>
    public virtual bool IsOnReceiveStream()
    {
        if (0 < this.StreamIndex)
        {
            if (Factory.AppController.CurrentDevice?.Firmware is IValvarioFirmware firmware)
            {
                var streams = firmware.Variables?.FindAll(v => v.SpecialVariableType == SpecialVariableTypes.ReceiveStream);
                if (null == streams)
                {
                    return false;
                }
                foreach (IVariable varStream in streams)
                {
                    if ((1 <= (int)varStream.RawValue) && (128 >= (int)varStream.RawValue))
                    {
                        if ((int)varStream.RawValue == this.StreamIndex)
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Writes all four fields, including unedited ones, so they must come from LoadFrameVariables
    /// or from edits. Clearing ApplyRequired makes the getters read the device again.
    /// </summary>
    public void UpdateDevice()
    {
        this._varStream?.UpdateRawValue(this._streamIndex, true, UndoRedoType.None);
        this._varMultiplexPos?.UpdateRawValue(this._multiplexPos, true, UndoRedoType.None);
        this._varMultiplexID?.UpdateRawValue(this._multiplexID, true, UndoRedoType.None);
        this._varByteOrder?.UpdateRawValue(this._byteOrder, true, UndoRedoType.None);

        ApplyRequired = false;
    }

    /// <summary>
    /// Writes only the IDs of the backing variables, not their values or the parameters. Attributes
    /// for absent variables are left out.
    /// </summary>
    public void WriteSelfToXML(ref System.Xml.XmlWriter xmlWriter)
    {
        xmlWriter.WriteStartElement("CANFrame");

        // Index is passed in in the AddFrame method, so is taken as known
        xmlWriter.WriteAttributeString("Index", this.Index.ToString());

        if (null != this._varMultiplexPos)
        {
            xmlWriter.WriteAttributeString("SeqPosVar", this._varMultiplexPos.ID.ToString());
        }

        if (null != this._varMultiplexID)
        {
            xmlWriter.WriteAttributeString("SeqIDVar", this._varMultiplexID.ID.ToString());
        }

        if (null != this._varByteOrder)
        {
            xmlWriter.WriteAttributeString("ByteOrderVar", this._varByteOrder.ID.ToString());
        }

        if (null != this._varStream)
        {
            xmlWriter.WriteAttributeString("StreamVar", this._varStream.ID.ToString());
        }

        xmlWriter.WriteEndElement();
    }
}
