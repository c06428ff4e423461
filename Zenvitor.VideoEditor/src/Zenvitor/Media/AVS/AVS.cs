using System.Windows;

namespace Zenvitor.Media.AVS
{
    /// <summary>
    /// 视频编辑效果类型
    /// </summary>
    public enum FiltersEffect
    {
        /// <summary>
        /// 无效果
        /// </summary>
        [System.ComponentModel.Description("None")]
        None = 100,
        /// <summary>
        /// 暗角
        /// </summary>
        [System.ComponentModel.Description("Vignette")]
        Vignette,
        /// <summary>
        /// 灰度
        /// </summary>
        [System.ComponentModel.Description("Gray")]
        G,
                /// <summary>
        /// 神经质
        /// </summary>
        [System.ComponentModel.Description("Nervous")]
        Nervous,
        /// <summary>
        /// Members count up from None = 100, so Glow is 104 and the enum ends at FrostedGlass = 122. This
        /// range does not overlap TransEffect's 0–60. Inserting a member shifts every later value.
        /// </summary>
        [System.ComponentModel.Description("Glow")]
        Glow,
        /// <summary>
        /// 眩晕
        /// </summary>
        [System.ComponentModel.Description("Vertigo")]
        Vertigo,
        /// <summary>
        /// 朦胧
        /// </summary>
        [System.ComponentModel.Description("IIRblur")]
        IIRblur,
        /// <summary>
        /// 电视噪音
        /// </summary>
        [System.ComponentModel.Description("Rgbnoise")]
        Rgbnoise,
        /// <summary>
        /// 变形1
        /// </summary>
        [System.ComponentModel.Description("Distort0r")]
        Distort0r,
        /// <summary>
        /// 老照片
        /// </summary>
        [System.ComponentModel.Description("OldPicture")]
        OldPicture,
        /// <summary>
        /// 浮雕
        /// </summary>
        [System.ComponentModel.Description("Emboss")]
        Emboss,
        /// <summary>
        /// 铸造
        /// </summary>
        [System.ComponentModel.Description("Casting")]
        Casting,
        /// <summary>
        /// 冰冻
        /// </summary>
        [System.ComponentModel.Description("Freezing")]
        Freezing,
        /// <summary>
        /// 边缘光
        /// </summary>
        [System.ComponentModel.Description("EdgeLight")]
        EdgeLight,
        /// <summary>
        /// 边缘灰光
        /// </summary>
        [System.ComponentModel.Description("EdgeLightGray")]
        EdgeLightGray,
        /// <summary>
        /// 边缘红光
        /// </summary>
        [System.ComponentModel.Description("EdgeLightRed")]
        EdgeLightRed,
        /// <summary>
        /// 边缘蓝光
        /// </summary>
        [System.ComponentModel.Description("EdgeLightBlue")]
        EdgeLightBlue,
        /// <summary>
        /// 边缘绿光
        /// </summary>
        [System.ComponentModel.Description("EdgeLightGreen")]
        EdgeLightGreen,
        /// <summary>
        /// 过度曝光
        /// </summary>
        [System.ComponentModel.Description("OverExposure")]
        OverExposure,
        /// <summary>
        /// 素描
        /// </summary>
        [System.ComponentModel.Description("Sketch")]
        Sketch,
        EdgeFeather,
        OilPainting,
        FrostedGlass
    }

    /// <summary>
    /// 转场类型
    /// </summary>
    public enum TransEffect
    {
        /// <summary>
        /// 无效果
        /// </summary>
        [System.ComponentModel.Description("None")]
        None = 0,
        /// <summary>
        /// 中间合起来（横向）
        /// </summary>
        [System.ComponentModel.Description("AccordSingleCloseHor")]
        TransAccordSingleCloseHor,
        /// <summary>
        /// 中间合起来（纵向）
        /// </summary>
        [System.ComponentModel.Description("AccordSingleCloseVert")]
        TransAccordSingleCloseVert,
        /// <summary>
        /// 双向中间合起来（横向）
        /// </summary>
        [System.ComponentModel.Description("AccordTwinsCloseHor")]
        TransAccordTwinsCloseHor,
        /// <summary>
        /// 双向中间合起来（纵向）
        /// </summary>
        [System.ComponentModel.Description("AccordTwinsCloseVert")]
        TransAccordTwinsCloseVert,
        /// <summary>
        /// 气泡（动态）
        /// </summary>
        [System.ComponentModel.Description("Bubbles")]
        TransBubblesDynamic,
        /// <summary>
        /// 中心涌现
        /// </summary>
        [System.ComponentModel.Description("CentralEmerge")]
        TransCentralEmerge,
        /// <summary>
        /// 中心向顺时针旋转
        /// </summary>
        [System.ComponentModel.Description("CentralTurn")]
        TransCentralTurnClockwise,
        /// <summary>
        /// 中心消失
        /// </summary>
        [System.ComponentModel.Description("CentralDisappear")]
        TransCentralDisappear,
        /// <summary>
        /// 中心顺时针旋转消失
        /// </summary>
        [System.ComponentModel.Description("CentralTurnClockwiseDisappear")]
        TransCentralTurnClockwiseDisappear,
        /// <summary>
        /// 折痕展开
        /// </summary>
        [System.ComponentModel.Description("CrumpleOpen")]
        TransCrumpleOpen,
        /// <summary>
        /// 折痕合起来
        /// </summary>
        [System.ComponentModel.Description("CrumpleClose")]
        TransCrumpleClose,
        /// <summary>
        /// 迪斯科涌现
        /// </summary>
        [System.ComponentModel.Description("DiscoEmerge")]
        TransDiscoEmerge,
        /// <summary>
        /// 迪斯科顺时针涌现
        /// </summary>
        [System.ComponentModel.Description("DiscoClockwiseEmerge")]
        TransDiscoClockwiseEmerge,
        /// <summary>
        /// 门打开
        /// </summary>
        [System.ComponentModel.Description("DoorOpen")]
        TransDoorOpen,
        /// <summary>
        /// 门关闭
        /// </summary>
        [System.ComponentModel.Description("DoorClose")]
        TransDoorClose,
        /// <summary>
        /// 旋转翻页（向右）
        /// </summary>
        [System.ComponentModel.Description("FlipPageRight")]
        TransFlipPageRight,
        /// <summary>
        /// 旋转翻页（向下）
        /// </summary>
        [System.ComponentModel.Description("FlipPageDown")]
        TransFlipPageDown,
        /// <summary>
        /// 漏斗（向右）
        /// </summary>
        [System.ComponentModel.Description("FunnelRight")]
        TransFunnelRight,
        /// <summary>
        /// 漏斗（向左）
        /// </summary>
        [System.ComponentModel.Description("FunnelLeft")]
        TransFunnelLeft,
        /// <summary>
        /// 漏斗（向上）
        /// </summary>
        [System.ComponentModel.Description("FunnelUp")]
        TransFunnelUp,
        /// <summary>
        /// 漏斗（向下）
        /// </summary>
        [System.ComponentModel.Description("FunnelDown")]
        TransFunnelDown,
        /// <summary>
        /// 弹珠
        /// </summary>
        [System.ComponentModel.Description("Marbles")]
        TransMarbles,
        /// <summary>
        /// 绘画栅栏
        /// </summary>
        [System.ComponentModel.Description("PaintFence")]
        TransPaintFence,
        /// <summary>
        /// 推动向左
        /// </summary>
        [System.ComponentModel.Description("PushLeft")]
        TransPushLeft,
        /// <summary>
        /// 推动向上
        /// </summary>
        [System.ComponentModel.Description("PushUp")]
        TransPushUp,
        /// <summary>
        /// 推动向下
        /// </summary>
        [System.ComponentModel.Description("PushDown")]
        TransPushDown,
        /// <summary>
        /// 圆心波纹
        /// </summary>
        [System.ComponentModel.Description("RippleCenter")]
        TransRippleCenter,
        /// <summary>
        /// NW波纹
        /// </summary>
        [System.ComponentModel.Description("RippleNW")]
        TransRippleNW,
        /// <summary>
        /// 划痕
        /// </summary>
        [System.ComponentModel.Description("ScratchRain")]
        TransScratchRain,
        /// <summary>
        /// 垂直线划痕
        /// </summary>
        [System.ComponentModel.Description("ScratchVline")]
        TransScratchVline,
        /// <summary>
        /// 水平线划痕
        /// </summary>
        [System.ComponentModel.Description("ScratchHline")]
        TransScratchHline,
        /// <summary>
        /// 卷轴（向左下）
        /// </summary>
        [System.ComponentModel.Description("RollOutSE")]
        TransRollOutSE,
        /// <summary>
        /// 卷轴（向右上）
        /// </summary>
        [System.ComponentModel.Description("RollOutNE")]
        TransRollOutNE,
        /// <summary>
        /// 滑动（从右）
        /// </summary>
        [System.ComponentModel.Description("SlideInEast")]
        TransSlideInEast,
        /// <summary>
        /// 滑动（从左）
        /// </summary>
        [System.ComponentModel.Description("SlideInWest")]
        TransSlideInWest,
        /// <summary>
        /// 滑动（东北部）
        /// </summary>
        [System.ComponentModel.Description("SlideInNE")]
        TransSlideInNE,
        /// <summary>
        /// 滑动（东南部）
        /// </summary>
        [System.ComponentModel.Description("SlideInSE")]
        TransSlideInSE,
        /// <summary>
        /// 滑动（西北部）
        /// </summary>
        [System.ComponentModel.Description("SlideInNW")]
        TransSlideInNW,
        /// <summary>
        /// 滑动（西南部）
        /// </summary>
        [System.ComponentModel.Description("SlideInSW")]
        TransSlideInSW,
        /// <summary>
        /// 滑动（中心）
        /// </summary>
        [System.ComponentModel.Description("SlideInCenter")]
        TransSlideInCenter,
        /// <summary>
        /// 精灵出现（向上）
        /// </summary>
        [System.ComponentModel.Description("SpriteUp")]
        TransSpriteUp,
        /// <summary>
        /// 精灵出现（向下）
        /// </summary>
        [System.ComponentModel.Description("SpriteDown")]
        TransSpriteDown,
        /// <summary>
        /// 精灵出现（向左）
        /// </summary>
        [System.ComponentModel.Description("SpriteLeft")]
        TransSpriteLeft,
        /// <summary>
        /// 精灵出现（向右）
        /// </summary>
        [System.ComponentModel.Description("SpriteRight")]
        TransSpriteRight,
        /// <summary>
        /// 摆动（1门/第一角度）
        /// </summary>
        [System.ComponentModel.Description("SwingInOneDoorFirstCorner")]
        TransSwingInOneDoorFirstCorner,
        /// <summary>
        /// 摆动（2门/第一角度）
        /// </summary>
        [System.ComponentModel.Description("SwingInTwoDoorsFirstCorner")]
        TransSwingInTwoDoorsFirstCorner,
        /// <summary>
        /// 摆动（2门/第二角度）
        /// </summary>
        [System.ComponentModel.Description("SwingInTwoDoorsSecondCorner")]
        TransSwingInTwoDoorsSecondCorner,
        /// <summary>
        /// 摆动（2门/第三角度）
        /// </summary>
        [System.ComponentModel.Description("SwingInTwoDoorsThirdCorner")]
        TransSwingInTwoDoorsThirdCorner,
        /// <summary>
        /// 摆动（2门/第四角度）
        /// </summary>
        [System.ComponentModel.Description("SwingInTwoDoorsFourthCorner")]
        TransSwingInTwoDoorsFourthCorner,
        /// <summary>
        /// 摆动（4门/第一角度）
        /// </summary>
        [System.ComponentModel.Description("SwingInFourDoorsFirstCorner")]
        TransSwingInFourDoorsFirstCorner,
        /// <summary>
        /// 摆动（4门/第二角度）
        /// </summary>
        [System.ComponentModel.Description("SwingInFourDoorsSecondCorner")]
        TransSwingInFourDoorsSecondCorner,
        /// <summary>
        /// 摆动（4门/第三角度）
        /// </summary>
        [System.ComponentModel.Description("SwingInfourDoorsThirdCorner")]
        TransSwingInfourDoorsThirdCorner,
        /// <summary>
        /// 摇摆（4门/第四角度）
        /// </summary>
        [System.ComponentModel.Description("SwingInFourDoorsFourthCorner")]
        TransSwingInFourDoorsFourthCorner,
        /// <summary>
        /// 百叶窗 -垂直
        /// </summary>
        [System.ComponentModel.Description("VenetianBlindsVert")]
        TransVenetianBlindsVert,
        /// <summary>
        /// 百叶窗 -水平
        /// </summary>
        [System.ComponentModel.Description("VenetianBlindsHOR")]
        TransVenetianBlindsHOR,
        /// <summary>
        /// 百叶窗 -棋盘
        /// </summary>
        [System.ComponentModel.Description("VenetianBlindsCheq")]
        TransVenetianBlindsCheq,
        /// <summary>
        /// 百叶窗 -钻石
        /// </summary>
        [System.ComponentModel.Description("VenetianBlindsDiam")]
        TransVenetianBlindsDiam,
        /// <summary>
        /// 编织（垂直）
        /// </summary>
        [System.ComponentModel.Description("WeaveVert")]
        TransWeaveVert,
        /// <summary>
        /// 编织（水平）
        /// </summary>
        [System.ComponentModel.Description("WeaveHOR")]
        TransWeaveHOR,
        /// <summary>
        /// 编织（拼图）
        /// </summary>
        [System.ComponentModel.Description("WeaveJigsawPuzzle")]
        TransWeaveJigsawPuzzle
    }

    /// <summary>
    /// 覆盖效果类型
    /// </summary>
    public enum OverlayEffect
    {
        /// <summary>
        /// 无效果
        /// </summary>
        [System.ComponentModel.Description("None")]
        None = 0,
        /// <summary>
        /// 素材1
        /// </summary>
        [System.ComponentModel.Description("Overlay1")]   
        Overlay1 = 1, 
        /// <summary>
        /// 素材2
        /// </summary>
        [System.ComponentModel.Description("Overlay2")] 
        Overlay2 = 2,
        /// <summary>
        /// 素材3
        /// </summary>
        [System.ComponentModel.Description("Overlay3")]
        Overlay3,
        /// <summary>
        /// 素材4
        /// </summary>
        [System.ComponentModel.Description("Overlay4")]
        Overlay4,
        /// <summary>
        /// 素材5
        /// </summary>
        [System.ComponentModel.Description("Overlay5")]
        Overlay5,
        /// <summary>
        /// 素材6
        /// </summary>
        [System.ComponentModel.Description("Overlay6")]
        Overlay6,
        /// <summary>
        /// 素材7
        /// </summary>
        [System.ComponentModel.Description("Overlay7")]
        Overlay7,
        /// <summary>
        /// 素材8
        /// </summary>
        [System.ComponentModel.Description("Overlay8")]
        Overlay8,
        /// <summary>
        /// 素材9
        /// </summary>
        [System.ComponentModel.Description("Overlay9")]
        Overlay9,
        /// <summary>
        /// 素材10
        /// </summary>
        [System.ComponentModel.Description("Overlay10")]
        Overlay10,
        /// <summary>
        /// 素材11
        /// </summary>
        [System.ComponentModel.Description("Overlay11")]
        Overlay11,
        /// <summary>
        /// 素材12
        /// </summary>
        [System.ComponentModel.Description("Overlay12")]
        Overlay12,
        /// <summary>
        /// 素材13
        /// </summary>
        [System.ComponentModel.Description("Overlay13")]
        Overlay13,
        /// <summary>
        /// 素材14
        /// </summary>
        [System.ComponentModel.Description("Overlay14")]
        Overlay14,
        /// <summary>
        /// 素材15
        /// </summary>
        [System.ComponentModel.Description("Overlay15")]
        Overlay15,
        /// <summary>
        /// 素材16
        /// </summary>
        [System.ComponentModel.Description("Overlay16")]
        Overlay16,
        /// <summary>
        /// 素材17
        /// </summary>
        [System.ComponentModel.Description("Overlay17")]
        Overlay17,
        /// <summary>
        /// 素材18
        /// </summary>
        [System.ComponentModel.Description("Overlay18")]
        Overlay18,
        /// <summary>
        /// 素材19
        /// </summary>
        [System.ComponentModel.Description("Overlay19")]
        Overlay19,
        /// <summary>
        /// 素材20
        /// </summary>
        [System.ComponentModel.Description("Overlay20")]
        Overlay20,
        /// <summary>
        /// 素材21
        /// </summary>
        [System.ComponentModel.Description("Overlay21")]
        Overlay21,
        /// <summary>
        /// 素材22
        /// </summary>
        [System.ComponentModel.Description("Overlay22")]
        Overlay22,
        /// <summary>
        /// 素材23
        /// </summary>
        [System.ComponentModel.Description("Overlay23")]
        Overlay23,
        /// <summary>
        /// 素材24
        /// </summary>
        [System.ComponentModel.Description("Overlay24")]
        Overlay24,
        /// <summary>
        /// 素材25
        /// </summary>
        [System.ComponentModel.Description("Overlay25")]
        Overlay25,
        /// <summary>
        /// 素材26
        /// </summary>
        [System.ComponentModel.Description("Overlay26")]
        Overlay26
    }

    /// <summary>
    /// 覆盖效果类型去除Snow
    /// </summary>
    public enum OverlayEffect1
    {
        /// <summary>
        /// 无效果
        /// </summary>
        [System.ComponentModel.Description("None")]
        None = 0,      
        /// <summary>
        /// 素材10
        /// </summary>
        [System.ComponentModel.Description("Overlay10")]
        Overlay10 = 1,
        /// <summary>
        /// 素材25
        /// </summary>
        [System.ComponentModel.Description("Overlay25")]
        Overlay25 = 2,
        /// <summary>
        /// 素材26
        /// </summary>
        [System.ComponentModel.Description("Overlay26")]
        Overlay26 = 3
    }

    /// <summary>
    /// 运动效果类型
    /// </summary>
    public enum MotionEffectType
    {
        /// <summary>
        /// Values are implicit from 0, so inserting or reordering members renumbers everything
        /// after them. MoveLeft through MoveRightDown are 1–8 and ZoomOut is 9.
        /// </summary>
        None,
        MoveLeft,
        MoveRight,
        MoveUp,
        MoveDown,
        MoveLeftUp,
        MoveLeftDown,
        MoveRightUp,
        MoveRightDown,
        ZoomOut,
        ZoomIn,
        /// <summary>
        /// RotateClock45 is 11 and RotateCounterClock45 is 12.
        /// </summary>
        RotateClock45,
        RotateCounterClock45
    }

    /// <summary>
    /// 文字水印运动类型
    /// </summary>
    public enum TextWarterMarkMoTionType
    {
        /// <summary>
        /// Values are implicit from 0. MoveLeft to MoveDown (1–4), ZoomOut (9) and ZoomIn (10)
        /// match MotionEffectType, but members 5–8 and 11–12 differ in name, so only those shared
        /// values survive a cast between the two.
        /// </summary>
        None,
        MoveLeft,
        MoveRight,
        MoveUp,
        MoveDown,
        LeftRoll,
        RightRoll,
        UpRoll,
        DownRoll,
        ZoomOut,
        ZoomIn,
        RotateClock360,
        RotateCounterClock360,
        /// <summary>
        /// FadeIO is 13. The four PartToWhole members follow as 14–17.
        /// </summary>
        FadeIO,
        LeftPartToWhole,
        RightPartToWhole,
        UpPartToWhole,
        DownPartToWhole,
        Fade,
        LeftToRight,
        RightToLeft,
        Bounce,
        RollOut
    }

    /// <summary>
    /// Avs方向类型
    /// </summary>
    enum AVSDirection
    {
        /// <summary>
        /// Left, Right, Up and Down each use one bit, and the diagonals are their sums. For
        /// example, LeftDown 9 = 1 | 8 and RightUp 6 = 2 | 4.
        /// </summary>
        Left = 1,
        Right = 2,
        Up = 4,
        Down = 8,
        LeftDown = 9,
        LeftUp = 5,
        RightDown = 10,
        RightUp = 6,
        /// <summary>
        /// Center does not follow the one-bit pattern, and (value &amp; Left) != 0 is also true for
        /// it. Compare Center with == rather than with a bit test.
        /// </summary>
        Center = 161
    }

    /// <summary>
    /// 百叶窗类型
    /// </summary>
    enum AvsVenetianBlindsType
    { 
        /// <summary>
        /// vert to diam are 0–3, in the same order as TransVenetianBlindsVert to
        /// TransVenetianBlindsDiam (54–57) in TransEffect.
        /// </summary>
        vert,
        hor,
        cheq,
        diam,
    }

    /// <summary>
    /// 编制类型
    /// </summary>
    enum AvsWeaevype
    {
        /// <summary>
        /// vert, hor and jigsaw are 0–2, in the same order as TransWeaveVert, TransWeaveHOR and
        /// TransWeaveJigsawPuzzle (58–60) in TransEffect.
        /// </summary>
        vert, 
        hor,
        jigsaw
    }

    /// <summary>
    /// 划痕类型
    /// </summary>
    enum AvsScratchStyle
    {
        /// <summary>
        /// rain is 0, hline 5 and vline 6. TransEffect lists ScratchRain 29, ScratchVline 30 and
        /// ScratchHline 31, so hline and vline appear in opposite orders and no single offset
        /// converts between the two enums.
        /// </summary>
        rain,
        fount,
        laser,
        dust,
        oring,
        hline,
        vline,
    }    

    /// <summary>
    /// 下雨参数
    /// </summary>
    enum RainEffectType
    {
        /// <summary>
        /// Values are implicit: Heavy 0, Medium 1, Light 2, Increaseing 3, Decreasing 4.
        /// </summary>
        Heavy,
        Medium,
        Light,
        /// <summary>
        /// 逐渐增加
        /// </summary>
        Increaseing,
        /// <summary>
        /// 逐渐减小
        /// </summary>
        Decreasing
    }

    /// <summary>
    /// 绘画类型
    /// </summary>
    enum TransPaintType
    {
        /// <summary>
        /// fence is 0. TransPaintFence (23) is the only paint transition in TransEffect.
        /// </summary>
        fence,
        bricks,
        paint,
        rings,
    }

    /// <summary>
    /// 起雾类型
    /// </summary>
    enum FogType
    {
        /// <summary>
        /// 逐渐减小
        /// </summary>
        Decreasing = 2,
        /// <summary>
        /// 逐渐增加
        /// </summary>
        Increaseing = 1,
        /// <summary>
        /// The values are explicit, so the declaration order has no effect. Increaseing is 1 and
        /// Decreasing is 2 here, but 3 and 4 in RainEffectType, so like-named members of the two
        /// enums are not interchangeable as numbers.
        /// </summary>
        Constant = 0,
    }

    #region Material
    /// <summary>
    /// 素材类型
    /// </summary>
    public enum MaterialType
    {
        /// <summary>
        /// Implicit from 0: None 0, Text 1, Filter 2, Overlay 3, Trans 4, Dlc 5.
        /// </summary>
        None,
        /// <summary>
        /// 文字
        /// </summary>
        Text,
        /// <summary>
        /// 效果
        /// </summary>
        Filter,
        /// <summary>
        /// 带透明层的图片
        /// </summary>
        Overlay,
        /// <summary>
        /// 转场
        /// </summary>
        Trans,
        /// <summary>
        /// 可下载资源
        /// </summary>
        Dlc,
        /// <summary>
        /// Music is 6 and Image is 7. Appending new kinds after Image keeps the existing numbers.
        /// </summary>
        Music,
        Image
    }
    #endregion
}
