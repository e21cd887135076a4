/*
 * These are plain holders for session data: AppContCtlCtx groups flags, a queue value, replay
 * context bytes and an error code, and StateSignatures groups flags with client and server
 * signatures and a version.
 */
using System.Numerics;

#nullable disable
namespace OracleInternal.TTC;

internal class AppContCtlCtx
{
  internal long m_flags_kpdxcAppContCtl;
  internal short m_queue_kpdxcAppContCtl;
  internal byte[] m_replayctx_kpdxcAppContCtl;
  internal long m_errcode_kpdxcAppContCtl;

  internal AppContCtlCtx(
    long flags_kpdxcAppContCtl,
    short queue_kpdxcAppContCtl,
    byte[] replayctx_kpdxcAppContCtl,
    long errcode_kpdxcAppContCtl)
  {
    this.m_flags_kpdxcAppContCtl = flags_kpdxcAppContCtl;
    this.m_queue_kpdxcAppContCtl = queue_kpdxcAppContCtl;
    this.m_errcode_kpdxcAppContCtl = errcode_kpdxcAppContCtl;
    this.m_replayctx_kpdxcAppContCtl = replayctx_kpdxcAppContCtl;
  }
}

internal class StateSignatures
{
  internal long m_signatureFlags;
  internal BigInteger m_clientSignature;
  internal BigInteger m_serverSignature;
  internal long m_version;

  /// <summary>
  /// The version defaults to 0.
  /// </summary>
  internal StateSignatures(
    long signatureFlags,
    BigInteger clientSignature,
    BigInteger serverSignature)
    : this(signatureFlags, clientSignature, serverSignature, 0L)
  {
  }

  internal StateSignatures(
    long signatureFlags,
    BigInteger clientSignature,
    BigInteger serverSignature,
    long version)
  {
    this.m_signatureFlags = signatureFlags;
    this.m_clientSignature = clientSignature;
    this.m_serverSignature = serverSignature;
    this.m_version = version;
  }

  /// <summary>
  /// The new instance holds the same values. BigInteger is an immutable struct, so the copy shares
  /// no mutable signature state with the original.
  /// </summary>
  internal StateSignatures Copy()
  {
    return new StateSignatures(this.m_signatureFlags, this.m_clientSignature, this.m_serverSignature, this.m_version);
  }
}
