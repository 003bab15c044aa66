/*
 * Lists drawing operation kinds: fill, stroke, clip, EndClip and image.
 */
namespace ZalteRio.TableQr {
    public enum ArtOpKind {
        Fill,
        Stroke,
        Clip,
        EndClip,
        Image
    }
}
