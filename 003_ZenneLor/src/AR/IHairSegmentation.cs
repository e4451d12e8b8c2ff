/*
 * Lets a caller record, under its own holder object, whether hair segmentation is wanted.
 */
namespace VelvoVo.ZenneLor.Contracts.AR;

public interface IHairSegmentation {
    void SetHairWanted(object holder, bool wanted);
}
