using System;
using Lorrovex.Ann;
using BelvoNia.Format;
using Robotico.Result;

namespace BelvoNia;

/// <summary>
/// Format constants and the published metric lock.
/// </summary>
public static class BelvoNiaFoundations
{
    /// <summary>Dense segment metric (L2=0).</summary>
    public static AnnMetric DefaultDenseMetric => AnnMetric.L2;

    /// <summary>ASCII magic written at the start of the primary file when vector slabs exist.</summary>
    public static string PrimaryMagicAscii => VectorFormatConstants.PrimaryMagicAscii;

    /// <summary>Fixed primary header size before magic-driven extensions.</summary>
    public static int HeaderByteLength => VectorFormatConstants.HeaderByteLength;

    /// <summary>Constants type used by integration tests and tooling to avoid duplicating magic strings.</summary>
    public static Type FormatConstantsType => typeof(VectorFormatConstants);

    /// <summary>Collection-level gate aligned with the public ANN metric contract.</summary>
    public static Result TryValidateDenseMetric(AnnMetric metric) => AnnMetricCatalog.TryValidate(metric);
}
