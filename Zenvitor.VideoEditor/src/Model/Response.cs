/*
 * Holds a response payload as an untyped object with an integer status.
 */
namespace Zenvitor.VideoEditor.Model
{
    class Response
    {
        public object Data { get; set; }

        public int Status { get; set; }
    }
}
