/*
 * Defines numeric codes as C# enums for image layout and format, algorithms, errors, finger and
 * face instances, landmarks, quality checks and profiles, template creation and matching
 * parameters. Every member has an explicit value, so any conversion to or from int depends on
 * these exact numbers, and renumbering changes the result of every such conversion. Several enums
 * have no member for 0, so their default value has no name.
 */
namespace Alravik.VisualCasino.SourceFoundationSDK8_4
{
    /// <summary>
    /// Gray is 0 and is therefore the default for an uninitialised value of this type.
    /// </summary>
    public enum FBSImageChannelSequence
    {
        FBSImageChannelSequenceGrayC = 0,
        FBSImageChannelSequenceRgbC = 1
    }

    /// <summary>
    /// Pixel order is 0, the default; plane order is 1.
    /// </summary>
    public enum FBSImageDataOrder
    {
        FBSImageDataOrderPixelC = 0,
        FBSImageDataOrderPlaneC = 1
    }

    /// <summary>
    /// Eight formats numbered 0 to 7, with Jpeg 0 as the default.
    /// </summary>
    public enum FBSImageFormat
    {
        FBSImageFormatJpegC = 0,
        FBSImageFormatJpeg2000C = 1,
        FBSImageFormatPgmC = 2,
        FBSImageFormatPpmC = 3,
        FBSImageFormatPngC = 4,
        FBSImageFormatBmpC = 5,
        FBSImageFormatWsqC = 6,
        FBSImageFormatWsq1000C = 7
    }

    /// <summary>
    /// The values are sparse: 1, 3 to 8, 101, 150 to 154, 200 and 255; 0 and 2 have no member, so
    /// default(FbsAlgorithm) prints as 0.
    /// </summary>
    public enum FbsAlgorithm
    {
        fbsAlgorithmHgmC = 1,
        fbsAlgorithmDicarC = 3,
        fbsAlgorithmFastHgmC = 4,
        fbsAlgorithmStaC = 5,
        fbsAlgorithmVfaC = 6,
        fbsAlgorithmLfaC = 7,
        fbsAlgorithmLfaLowResC = 8,
        fbsAlgorithmFingerBioengine6 = 101,
        fbsAlgorithmFingerL1bC = 150,
        fbsAlgorithmFingerL2fC = 151,
        fbsAlgorithmFingerL2mC = 152,
        fbsAlgorithmFingerL1vC = 153,
        fbsAlgorithmFingerL2vC = 154,
        fbsAlgorithmIdxIris2PiSdkC = 200,
        fbsAlgorithmUnknownC = 255
    }

    /// <summary>
    /// The codes fall in bands: 1 to 5, then 100, 150, 200, and 400 to 402; there is no member for
    /// 0.
    /// </summary>
    public enum FbsErrors
    {
        errInvalidInputParameterC = 1,
        errInvalidHandleC = 2,
        errOutOfRangeC = 3,
        errOutOfMemoryC = 4,
        errTryingToModifyReferenceCopy = 5,
        errTemplateCreationC = 100,
        errStandardImageCreationC = 150,
        errTemplateMatchingC = 200,
        errIOErrorC = 400,
        errInternalExceptionC = 401,
        errUnknownExceptionC = 402
    }

    /// <summary>
    /// Nine impression types numbered 0 to 8 without gaps, with LivePlain as the default.
    /// </summary>
    public enum FbsFingerImpressionType
    {
        fbsFingerImpressionTypeLivePlainC = 0,
        fbsFingerImpressionTypeLiveRolledC = 1,
        fbsFingerImpressionTypeNonlivePlainC = 2,
        fbsFingerImpressionTypeNonliveRolledC = 3,
        fbsFingerImpressionTypeLatentImpressionC = 4,
        fbsFingerImpressionTypeLatentTracingC = 5,
        fbsFingerImpressionTypeLatentPhotoC = 6,
        fbsFingerImpressionTypeLatentLiftC = 7,
        fbsFingerImpressionTypeSwipeC = 8
    }

    /// <summary>
    /// Two pairs share values: UnknownC and FingerUnknownC are both 0, and FaceFrontalC and
    /// FingerPlainRightThumb are both 11, so each pair compares equal and ToString on such a value
    /// may return either name.
    /// </summary>
    public enum FbsInstance
    {
        fbsInstanceUnknownC = 0,
        fbsInstanceFaceFrontalC = 11,
        fbsInstanceFingerUnknownC = 0,
        fbsInstanceFingerRightThumbC = 1,
        fbsInstanceFingerRightIndexC = 2,
        fbsInstanceFingerRightMiddleC = 3,
        fbsInstanceFingerRightRingC = 4,
        fbsInstanceFingerRightLittleC = 5,
        fbsInstanceFingerLeftThumbC = 6,
        fbsInstanceFingerLeftIndexC = 7,
        fbsInstanceFingerLeftMiddleC = 8,
        fbsInstanceFingerLeftRingC = 9,
        fbsInstanceFingerLeftLittleC = 10,
        fbsInstanceFingerPlainRightThumb = 11,
        fbsInstanceFingerPlainLeftThumb = 12,
        fbsInstanceFingerPlainRightSlap = 13,
        fbsInstanceFingerPlainLeftSlap = 14,
        fbsInstanceFingerPlainThumbs = 15,
        fbsInstanceIrisLeftC = 200,
        fbsInstanceIrisRightC = 201,
        fbsInstanceAnyC = 65535
    }

    /// <summary>
    /// Landmarks sit at 0, 193, 194, 197 and 1025 to 1028; casting any other int still succeeds but
    /// gives an unnamed value.
    /// </summary>
    public enum FbsLandmarkType
    {
        fbsLandmarkTypeUnspecifiedC = 0,
        fbsLandmarkTypeRightEyeC = 193,
        fbsLandmarkTypeLeftEyeC = 194,
        fbsLandmarkTypeMouthCenterC = 197,
        fbsLandmarkTypeFpRidgeEndingC = 1025,
        fbsLandmarkTypeFpRidgeBifurcationC = 1026,
        fbsLandmarkTypeFpCoreC = 1027,
        fbsLandmarkTypeFpDeltaC = 1028
    }

    /// <summary>
    /// Two list kinds, with 0 as the default.
    /// </summary>
    public enum FbsListType
    {
        FbsListTypeIncudelistC = 0,
        FbsListTypeExcudelistC = 1
    }

    /// <summary>
    /// Unknown is 0, the three modalities are 1 to 3, and AnyC is 65535, the same number
    /// FbsInstance uses for its AnyC.
    /// </summary>
    public enum FbsModality
    {
        fbsModalityUnknownC = 0,
        fbsModalityFaceC = 1,
        fbsModalityFingerprintC = 2,
        fbsModalityIrisC = 3,
        fbsModalityAnyC = 65535
    }

    /// <summary>
    /// The check codes run 1, 3 to 41, and 100; neither 0 nor 2 has a member.
    /// </summary>
    public enum FbsQualityCheckType
    {
        fbsQualityCheckTypeImageDimensionsC = 1,
        fbsQualityCheckTypeImageGrayValuesC = 3,
        fbsQualityCheckTypeFaceResolutionC = 4,
        fbsQualityCheckTypeFaceClippingC = 5,
        fbsQualityCheckTypeFaceGrayValuesC = 6,
        fbsQualityCheckTypeFacenessC = 7,
        fbsQualityCheckTypePoseYawC = 8,
        fbsQualityCheckTypePoseRollC = 9,
        fbsQualityCheckTypeIlluminationC = 10,
        fbsQualityCheckTypeSharpnessC = 11,
        fbsQualityCheckTypeFacialAreaShadowC = 12,
        fbsQualityCheckTypeResolutionC = 13,
        fbsQualityCheckTypeInterlacedC = 14,
        fbsQualityCheckTypeAliasingArtifactsC = 15,
        fbsQualityCheckTypeExposureC = 16,
        fbsQualityCheckTypeOutofFocusC = 17,
        fbsQualityCheckTypeUnnaturalColorC = 18,
        fbsQualityCheckTypeMotionBlurC = 19,
        fbsQualityCheckTypeLightingUniformC = 20,
        fbsQualityCheckTypeLightingFacialShadowsC = 21,
        fbsQualityCheckTypeLightingShadowsEyeSocketsC = 22,
        fbsQualityCheckTypeLightingHotSpotsC = 23,
        fbsQualityCheckTypeEyesOpenC = 24,
        fbsQualityCheckTypeGlassesC = 25,
        fbsQualityCheckTypeGlassesNoGlareC = 26,
        fbsQualityCheckTypeGlassesSunglassesC = 27,
        fbsQualityCheckTypeBackgoundUniformityC = 28,
        fbsQualityCheckTypeBackgoundShadowsC = 29,
        fbsQualityCheckTypeBackgoundTextureC = 30,
        fbsQualityCheckTypePaddingC = 31,
        fbsQualityCheckTypeScalingC = 32,
        fbsQualityCheckTypeEyeDistanceC = 33,
        fbsQualityCheckTypeWidthToHeigthRatioC = 34,
        fbsQualityCheckTypeSensorNoiseC = 35,
        fbsQualityCheckTypeHorizontallyCenteredC = 36,
        fbsQualityCheckTypeVerticalEyePositionC = 37,
        fbsQualityCheckTypeWidthOfHeadC = 38,
        fbsQualityCheckTypeLengthOfHeadC = 39,
        fbsQualityCheckTypeCroppingC = 40,
        fbsQualityCheckTypeIptkFacenessC = 41,
        fbsQualityCheckTypeFingerQualityClassC = 100
    }

    /// <summary>
    /// Profiles come in groups 0 to 3, 20 to 23 and 30 to 34, with NoChecks as 0.
    /// </summary>
    public enum FbsQualityProfile
    {
        fbsQualityProfileNoChecksC = 0,
        fbsQualityProfileMinChecksC = 1,
        fbsQualityProfileBestPracticeChecksC = 2,
        fbsQualityProfileAllChecksC = 3,
        fbsQualityProfileTokenChecksC = 20,
        fbsQualityProfileTokenGeometryChecksC = 21,
        fbsQualityProfileTokenCandidateChecksC = 22,
        fbsQualityProfileTokenCandidateBasicChecksC = 23,
        fbsQualityProfileFullfrontalChecksC = 30,
        fbsQualityProfileFullfrontalGeometryChecksC = 31,
        fbsQualityProfileFullfrontalCandidateChecksC = 32,
        fbsQualityProfileFullfrontalCandidateBasicChecksC = 33,
        fbsQualityProfileFullFrontalDmrcAC = 34
    }

    /// <summary>
    /// Only 1 and 2 are named, so the default 0 matches neither mode.
    /// </summary>
    public enum FbsStandardImageCreationMode
    {
        fbsStandardImageCreationFaceIsoC = 1,
        fbsStandardImageCreationFaceAnsiC = 2
    }

    /// <summary>
    /// The parameters are 1 and 2; an unset field of this type holds 0, which has no name.
    /// </summary>
    public enum FbsStandardImageCreationParameter
    {
        fbsStandardImageCreationParameterFullFrontalAspectRatioC = 1,
        fbsStandardImageCreationParameterFullFrontalMaxDestWidthToEyeDistRatioC = 2
    }

    /// <summary>
    /// FaceFullFrontal is 1 and FaceToken is 2; there is no member for 0.
    /// </summary>
    public enum FbsStandardImageType
    {
        fbsStandardImageTypeFaceFullFrontalC = 1,
        fbsStandardImageTypeFaceTokenC = 2
    }

    /// <summary>
    /// Five statuses numbered 0 to 4 in sequence, with Empty as the default.
    /// </summary>
    public enum FbsStatus
    {
        FbsStatusEmptyC = 0,
        FbsStatusNoTemplatesCreatedC = 1,
        FbsStatusErrorInTemplateCreationC = 2,
        FbsStatusBadQualityC = 3,
        FbsStatusTemplateCreationSuccessfulC = 4
    }

    /// <summary>
    /// Accurate is 1 and Fast is 2; 0 has no name.
    /// </summary>
    public enum FbsTemplateCreationMode
    {
        fbsTemplateCreationModeAccurateC = 1,
        fbsTemplateCreationModeFastC = 2
    }

    /// <summary>
    /// GalleryAndProbe is 3, equal to Gallery 1 plus Probe 2, and FacefindingOnly is 4; 0 has no
    /// name.
    /// </summary>
    public enum FbsTemplateCreationType
    {
        FbsTemplateCreationTypeGalleryC = 1,
        FbsTemplateCreationTypeProbeC = 2,
        FbsTemplateCreationTypeGalleryAndProbeC = 3,
        FbsTemplateCreationTypeFacefindingOnlyC = 4
    }

    /// <summary>
    /// Seven parameters numbered 0 to 6 without gaps, with ResultLengthMin as the default.
    /// </summary>
    public enum MatchingParameter
    {
        MatchingParameterResultLengthMinC = 0,
        MatchingParameterResultLengthMaxC = 1,
        MatchingParameterResultLengthLocalPercentageC = 2,
        MatchingParameterResultLengthGlobalPercentageC = 3,
        MatchingParameterIrisMatchmodeC = 4,
        MatchingParameterIrisSearchmodeC = 5,
        MatchingParameterUseNormalizationC = 6
    }
}
