/*
 * Declares the three commands a scale listener sends: reset, zero and calibrate.
 */
namespace BriviTia.Business
{
    public interface IScaleListner
    {
        void Reset();
        void SetZero();
        void Calibrate();
    }
}
