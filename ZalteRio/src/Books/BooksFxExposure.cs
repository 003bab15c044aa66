/*
 * Holds plain data for foreign-currency exposures and revaluation rows.
 */
using System;using System.Collections.Generic;using System.Linq;
namespace ZalteRio.Books{public sealed class BooksFxExposure{public long Amount,Carrying;public string Kind="",Currency="",Branch="",Month="";}
/// <summary>
/// Key joins side, currency and branch with # to identify a revaluation row.
/// </summary>
public sealed class BooksFxRevaluationRow{public long Amount,Carrying,Fx,Translated,Adjustment,Previous,Delta;public string Key=>Side+"#"+Currency+"#"+Branch;public string Side="",Currency="",Branch="";}
}
