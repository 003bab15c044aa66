/*
 * Declares a progress callback and a picture-shrinking delegate over byte arrays.
 */
namespace ZalteRio {
    public delegate void MoveProgress(int done, int total);

    public delegate byte[] PictureShrink(byte[] source, int maxSide, int quality);
}
