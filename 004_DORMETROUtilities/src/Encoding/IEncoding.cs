/*
 * Declares two-way conversion for single values and object properties, plus decoding for object
 * arrays.
 */
namespace DORMETRO.Utilities.Encoding
{
    public interface IEncoding
    {
        object Encode(object obj);
        object Decode(object obj);
        void DecodeObjects(object[] collection);
        void EncodeProperties(object obj);
        void DecodeProperties(object obj);
    }
}
