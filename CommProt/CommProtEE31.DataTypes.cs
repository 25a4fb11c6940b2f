using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Security;

namespace CommProt
{
    public partial class CommProtEE31 : ACommProtBase
    {
/// <summary> Class for Product EE31 specific Device Settings</summary>
public partial class DeviceEE31 : Device
{
	public IDictionary<byte, IList<MVCodeTranslationData>> CfgMVCodeTranslations{
		get;
		internal set;
	}

	public IList<AutoAdjustmentData> CfgAutoAdjustments{
		get;
		internal set;
	}

	public DeviceEE31 (string port, int busAddr, int protocolId, string productId, string productClassId, string productVariationId)
		: base (port, busAddr, protocolId, productId, productClassId, productVariationId)
	{
		// Filled lazily by LookupOrCreateCmdSpecialTreatment; starts empty so every command reads
		// as supported with normal byte order.
		CmdSpecialTreatments = new Dictionary<byte, CmdSpecialTreatment> ();
		UseMVCodeInsteadOfEE31Index = false;

		// The configuration lists stay null until set internally; readers must handle null, not
		// just empty.
		CfgCustomerAdjustmentAccessDatas = null;
		CfgCustomerAdjustmentAccessDatasCmd0x6b = null;
		CfgCustomerAdjustmentSetDatas = null;
		CfgMVCodeTranslations = null;
		CfgAutoAdjustments = null;
	}

	public bool IsCmdSupported (Byte cmd) {
		return !IsCmdUnsupported (cmd);
	}

	public bool IsCmdUnsupported (Byte cmd) {
		SettingSource settingSource;

		return IsCmdUnsupported (cmd, out settingSource);
	}

	public bool IsCmdUnsupported (Byte cmd, out SettingSource settingSource)
	{
		// Reports Unknown whenever the command is not flagged, so the out value is only
		// meaningful when true is returned.
		settingSource = SettingSource.Unknown;

		// Querying a command adds an entry to CmdSpecialTreatments as a side effect, so the
		// dictionary grows with every command ever queried, not only flagged ones.
		CmdSpecialTreatment cmdSpecialTreatment = LookupOrCreateCmdSpecialTreatment (cmd);
		
		if (cmdSpecialTreatment.Unsupported.Value) {
			settingSource = cmdSpecialTreatment.Unsupported.Source;
			return true;
		}
		return false;
	}

	internal void SetCmdUnsupported (Byte cmd, SettingSource settingSource) {
		CmdSpecialTreatment cmdSpecialTreatment = LookupOrCreateCmdSpecialTreatment (cmd);

		// A flag is only overwritten while its source is still Unknown or
		// AppDecision; any other source holds it, so a later call with a different source is
		// ignored rather than taking over.
		if (cmdSpecialTreatment.Unsupported.Source == SettingSource.Unknown || SettingSource.AppDecision == cmdSpecialTreatment.Unsupported.Source)
		{
			cmdSpecialTreatment.Unsupported.Value = true;
			cmdSpecialTreatment.Unsupported.Source = settingSource;
		}

	}

	/// <summary>
	/// Clears the flag only when the caller passes the same source that set it. Returns whether the
	/// flag was set before, so false means either it was already clear or another source owns it.
	/// </summary>
	internal bool UnsetCmdUnsupported (Byte cmd, SettingSource settingSource) {
		CmdSpecialTreatment cmdSpecialTreatment = LookupOrCreateCmdSpecialTreatment (cmd);

		// The source is left as it was, so the same source can set the flag again, and callers
		// with other sources stay locked out.
		if (settingSource == cmdSpecialTreatment.Unsupported.Source) {
			bool result = cmdSpecialTreatment.Unsupported.Value;
			cmdSpecialTreatment.Unsupported.Value = false;
			return result;
		}
		return false;
	}

	public bool IsReverseByteOrder (Byte cmd) {
		SettingSource settingSource;
		
		return IsReverseByteOrder (cmd, out settingSource);
	}

	public bool IsReverseByteOrder (Byte cmd, out SettingSource settingSource)
	{
		settingSource = SettingSource.Unknown;
		
		CmdSpecialTreatment cmdSpecialTreatment = LookupOrCreateCmdSpecialTreatment (cmd);
		
		if (cmdSpecialTreatment.ReverseByteOrder.Value) {
			settingSource = cmdSpecialTreatment.ReverseByteOrder.Source;
			return true;
		}
		return false;
	}
	
	internal void SetReverseByteOrder (Byte cmd, SettingSource settingSource)
	{
		CmdSpecialTreatment cmdSpecialTreatment = LookupOrCreateCmdSpecialTreatment (cmd);
		
		// Same ownership rule as for Unsupported: only an unset source or AppDecision may be
		// replaced.
		if (cmdSpecialTreatment.ReverseByteOrder.Source == SettingSource.Unknown || SettingSource.AppDecision == cmdSpecialTreatment.ReverseByteOrder.Source) {
			cmdSpecialTreatment.ReverseByteOrder.Value = true;
			cmdSpecialTreatment.ReverseByteOrder.Source = settingSource;
		}
	}

	internal void UnsetReverseByteOrder (Byte cmd, SettingSource settingSource) {
		CmdSpecialTreatment cmdSpecialTreatment = LookupOrCreateCmdSpecialTreatment (cmd);

		// Unlike UnsetCmdUnsupported, this gives no result; a mismatched source leaves the flag
		// untouched.
		if (settingSource == cmdSpecialTreatment.ReverseByteOrder.Source) {
			
			cmdSpecialTreatment.ReverseByteOrder.Value = false;
			
		}
		
	}
	
	/// <summary>
	/// Never returns null; an unknown command gets a fresh entry with both flags false, source
	/// Unknown and MaxParams 3.
	/// </summary>
	internal CmdSpecialTreatment LookupOrCreateCmdSpecialTreatment (Byte cmd)
	{
		CmdSpecialTreatment result = null;
		
		if (CmdSpecialTreatments.ContainsKey (cmd)) {
			
			result = CmdSpecialTreatments [cmd] ;
			
		} else {
			
			result = new CmdSpecialTreatment ();
			CmdSpecialTreatments [cmd] = result;
			
		}
		
		return result;
	}
	
}

/// <summary> EE31 protocol command response data</summary>
public class EE31CmdResponseData
{
	/// <summary> the EE31 protocol command result</summary>
	public EE31Result Result { get; set; }
	
	/// <summary> the command response</summary>
	public byte[] Response { get; set; }
	
	/// <summary> the receiver's addr (should be 0 as for this protocol the bus address of converters isn't transmitted) </summary>
	public int RxBusAddr { get; set; }
	
	/// <summary> the entire received (and raw) frame </summary>
	public byte[] FoundFrame { get; set; }
	
}

/// <summary>EE31 protocol command result enum</summary>
public enum EE31Result : byte
{
	Invalid = 0x00, // invalid
	ACK = 0x06, // command has been executed
	NAK = 0x15 // command not executed, result is received as general error ("NACK")
}

/// <summary> Class for Cmd specifics </summary>
public class CmdSpecialTreatment
{
	public SettingWithSource<Boolean> Unsupported { get; internal set; }
	public SettingWithSource<Boolean> ReverseByteOrder { get; internal set; }
	public int MaxParams { get; internal set; }

	public CmdSpecialTreatment (
		) {
		Unsupported = new SettingWithSource<Boolean> (false, SettingSource.Unknown);
		ReverseByteOrder = new SettingWithSource<Boolean> (false, SettingSource.Unknown);
		// Each command starts with a limit of 3 parameters.
		MaxParams = 3;
	} 

}

protected class MultiPtCalDataEE31 : MultiPtCalData
{
	public int EE31Index { get; set;}

	public MultiPtCalDataEE31 (Device device, MVClass mvClass, int calibrationType, int numberOfPoints)
		: base (device, mvClass, calibrationType, numberOfPoints)
	{
		EE31Index = 0;
	}
}

/// <summary>
/// Customer adjustment access data
/// </summary>
public class CustomerAdjustmentAccessData
{
	public MVClass MVClass { get; internal set; }
	public byte CmdOffsetGain { get; internal set; }
	public byte CmdDate { get; internal set; }
	
	public CustomerAdjustmentAccessData (
		) {
		this.MVClass = MVClass.INVALID;
		this.CmdOffsetGain = 0x00;
		this.CmdDate = 0x00;
	}
	
}

/// <summary>
/// Customer adjustment access data via command 0x6b
/// </summary>
public class CustomerAdjustmentAccessData0x6b
{
	public MVClass MVClass { get; internal set; }
	public UInt16 AddrOffset { get; internal set; }
	public UInt16 AddrGain { get; internal set; }
	public UInt16 AddrDate { get; internal set; }
	
	public CustomerAdjustmentAccessData0x6b (
		) {
		this.MVClass = MVClass.INVALID;
		this.AddrOffset = 0x0000;
		this.AddrGain = 0x0000;
		this.AddrDate = 0x0000;
	}
	
}

/// <summary>
/// Customer adjustment set data for cmds 0x82 - 0x85
/// </summary>
public class CustomerAdjustmentSetData
{
	public MVClass MVClass { get; internal set; }
	public byte Cmd { get; internal set; }
	public MVCode MVCode { get; internal set; }
	public MVCode MVCodeUS { get; internal set; }
	
	public CustomerAdjustmentSetData () {
		this.MVClass = MVClass.INVALID;
		this.Cmd = 0x00;
		this.MVCode = MVCode.INVALID;
		this.MVCodeUS = MVCode.INVALID;
	}
	
}

public class MVCodeTranslationData
{
	public int EE31Index { get; internal set; }
	public MVCode MVCode { get; internal set; }
	public MVCode MVCodeUS { get; internal set; }
	
	public MVCodeTranslationData () {
		// -1 marks an entry with no EE31 index assigned yet.
		EE31Index = -1;
		this.MVCode = MVCode.INVALID;
		MVCodeUS = MVCode.INVALID;
	}
	
}

/// <summary> Class for EE31 info of each measurement interval</summary>
public class EE31MeasurementIntervalData : MeasurementIntervalData
{
	public int EE31Index {get; internal set;}

	public int DataType { get; internal set; }
	public double FromEE31Factor { get; internal set; }
	
	public EE31MeasurementIntervalData () {
		// -1 marks the interval as not yet mapped to an EE31 index.
		EE31Index = -1;
		
		DataType = 0x05;
		// 1.0 leaves values read from the device unscaled until a factor is set.
		FromEE31Factor = 1.0;
	}
}

public class AutoAdjustmentData
{
	public MVClass MVClass {get; set;}
	
	public AutoAdjustmentData () {
		this.MVClass = MVClass.INVALID;
	}
}

}
}
