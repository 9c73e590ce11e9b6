// Stand-in for the vendor library CloudSigner.DataModel: the repository's node types as the
// program and the RepoServer stand-in read and write them (JSON, enums as strings).
using System.Text.Json.Serialization;

namespace CloudSigner.DataModel;

public enum ChangeType { Unknown, Create, Update, Remove, Reset }

public enum State
{
	Unknown, New, Requested, Pending, Processing, WaitingForUserAction,
	Applying, Applied, Done, Complete, Failed, Canceled, Error
}

public enum SyncStatus
{
	Synchronized, ConfigurationNeeded, Pending, SynchronizationIsTooBig, ProviderIsDisconnected,
	SyncError_CardChanged, SyncError_DataBlockChanged
}

public enum Lcs { Unknown, Initialized }

public class RepositoryChange
{
	public string Subject { get; set; } = "";
	public ChangeType TypeOfChange { get; set; }
}

/// <summary>A stored node; NodePath is its repository path, set when it is read.</summary>
public class RepoNode
{
	[JsonIgnore]
	public string NodePath { get; set; } = "";
}

public class Error
{
	public int Code { get; set; }
	public string Description { get; set; } = "";
}

public class AccountData
{
	public string AccountId { get; set; } = "";
}

public class Key
{
	public string KeyId { get; set; } = "";
	public string CertificateId { get; set; } = "";
	public string Label { get; set; } = "";
	public string KeyAlg { get; set; } = "";
	public int Lenght { get; set; }
	public long UseCounter { get; set; }
	public string Certificate { get; set; } = "";
	public string PublicExponent { get; set; } = "";
	public string PublicModulus { get; set; } = "";
}

public class Card : RepoNode
{
	public string Label { get; set; } = "";
	public string SerialNumber { get; set; } = "";
	public string Provider { get; set; } = "";
	public Lcs Lcs { get; set; }
	public SyncStatus SyncStatus { get; set; }
	public AccountData AccountData { get; set; } = new();
	public Key[] Keys { get; set; } = [];
}

public class CardLabel
{
	public string Label { get; set; } = "";
}

public class CardSyncCheckRequired
{
	public bool SyncStatusCheckRequired { get; set; }
}

public class ProviderSyncCheckRequired
{
	public bool SyncStatusCheckRequired { get; set; }
}

public class Provider : RepoNode
{
	public string Name { get; set; } = "";
	public string Value { get; set; } = "";
	public int MaxHashCount { get; set; } = 1;
	public bool Disconnected { get; set; }
	public bool NeedsSynchronization { get; set; }

	/// <summary>Lists of providers show the name.</summary>
	public override string ToString() => Name;
}

public class Reader : RepoNode
{
	public string Card { get; set; } = "";
}

public interface ITransaction
{
	string Card { get; }
	State State { get; }
}

public class TransactionBase : RepoNode, ITransaction
{
	public string Card { get; set; } = "";
	public State State { get; set; }
	public string Authorization { get; set; } = "";
	public Error Error { get; set; }
}

public class DataTransaction : TransactionBase
{
}

public class SignatureReference
{
	public string Reference { get; set; }
	public Error Error { get; set; }
}

public class SignTransaction : TransactionBase
{
	public string Description { get; set; } = "";
	public SignatureReference[] Signatures { get; set; } = [];
}

public class Signature : RepoNode
{
	public State State { get; set; }
	public Error Error { get; set; }
	public string Card { get; set; } = "";
	public string Description { get; set; } = "";
	public string KeyId { get; set; } = "";
	public string ProcessName { get; set; } = "";
	public string ProcessExeName { get; set; } = "";
	public string InputData { get; set; } = "";
	public long Algorithm { get; set; }
}

/// <summary>The program's own settings, kept by CloudSigner.Configuration.</summary>
public class Settings
{
	public string Culture { get; set; } = "system";
	public string Theme { get; set; } = "default";
	public bool AutoAcceptOTT { get; set; }
	public bool HideWindowAfterSuccessfulSign { get; set; }
	public bool VerifyIfDataIsUpToDate { get; set; }
	public bool SessionOTT { get; set; }
	public int AutoCommitTime { get; set; } = 6;
}
