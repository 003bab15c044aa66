/*
 * Lists measurement dimensions: count, mass, volume or other.
 */
namespace ZalteRio {
    using System.Security.Cryptography;

    public enum WeighDim { Count, Mass, Volume, Other }
}
