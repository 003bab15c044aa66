/*
 * Declares SequenceSource, a parameterless delegate that returns a long.
 */
namespace ZalteRio {
using System.Security.Cryptography;

public delegate long SequenceSource();
}
