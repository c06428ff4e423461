/*
 * Collects user-behaviour events from the video editor and passes each one to
 * SubmitUserBehaviorService as a JSON array holding one flat dictionary of strings. Nested
 * collector classes take a key and value through SetData. They translate known keys into
 * snake_case event names, usually keep the last value in a property, and forward the pair to one
 * of two private senders; keys they do not know are dropped silently. UpdateBehavior adds the full
 * set of context fields and submits on the calling thread, while UpdateSimpleBehavior adds a
 * smaller set and submits on a background task. The public UploadBehavior overloads let callers
 * send their own dictionaries. Every submission path takes the same uploadLock, so only one
 * submission runs at a time.
 */
using Zenvitor.CommUtilities;
using Zenvitor.CommUtilities.Native;
using Zenvitor.VideoEditor.Globals;
using log4net;
using ServiceStack;
using ServiceStack.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenvitor.VideoEditor.ViewModel;

namespace Zenvitor.VideoEditor.Helper
{
    /// <summary>
    /// 用户行为收集类（行为详见原型标注）
    /// </summary>
    class BehaviorHelper
    {
        /// <summary>
        /// Shared by every submission path, both synchronous and task-based, so that
        /// SubmitUserBehaviorService is never entered by two threads at once. A synchronous
        /// UpdateBehavior call can therefore block the calling thread, often the UI thread, while a
        /// background submission is still running.
        /// </summary>
        private static object uploadLock = new object();
        /// <summary>
        /// Writes each serialized payload at Debug level just before it is submitted, and writes
        /// the exception message at Error level when building or sending an event fails.
        /// </summary>
        private static readonly ILog AnotarLogger = LogManager.GetLogger(typeof(BehaviorHelper));

        /// <summary>
        /// Runs once before the first use of any static member. It creates the collector behind
        /// each static property, so callers such as BehaviorHelper.Funnel.SetData never see null.
        /// ColorMatching, MaskMotion and SoundVideo are instance properties with inline
        /// initializers, so they are not created here.
        /// </summary>
        static BehaviorHelper()
        {
            Format = new FormatBehvior();
            FunctionUsing = new FunctionUsingBehvior();
            MaterialDuration = new MaterialDurationBehvior();
            UseMaterial = new UseMaterialBehvior();
            Edit = new EditBehvior();
            UndoRedo = new UndoRedoBehvior();
            OutputSetting = new OutputSettingBehvior();
            PopupTips = new PopupTipsBehvior();
            TrackItem = new TrackItemBehvior();
            Record = new RecordBehvior();
            Time = new TimeBehvior();
            TextAudioConvert = new TextAudioConvertBehvior();
            SourceMaterialOutputCount = new SourceMaterialOutputCountBehvior();
            PictureMotionPreview = new PictureMotionPreviewBehvior();
            MusicClub = new MusicClubBehvior();
            Rename = new RenameBehvior();
            CustomTemplate = new CustomTemplateBehvior();
            OpenGL = new OpenGLBehvior();
            Waring = new WaringBehvior();
            GreenCurtain = new GreenCurtainBehvior();
            Funnel = new FunnelBehvior();
            Upload = new UploadBehvior();
        }
        /// <summary>
        /// 字幕导出格式行为收集
        /// </summary>
        internal class FormatBehvior
        {
            /// <summary>
            /// Holds the last value that was passed in. The field defaults to an empty string until
            /// SetData receives "FormatValue".
            /// </summary>
            public string format_value { get; private set; } = "";

            /// <summary>
            /// Maps the caller-facing key "FormatValue" to the event name format_value, stores the
            /// value, then sends it. Any other key, including one with a different case such as
            /// "formatvalue", falls into the empty default and sends nothing.
            /// </summary>
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    case "FormatValue":
                        format_value = value;
                        BehaviorHelper.UpdateBehavior("format_value", format_value);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created in the static constructor, so it is ready before any caller can read it.
        /// </summary>
        public static FormatBehvior Format { get; private set; }

        /// <summary>
        /// 功能使用行为收集
        /// </summary>
        internal class FunctionUsingBehvior
        {
            /// <summary>
            /// The first group of members are properties with private setters, so they can change
            /// only through SetData. From text_track_count onward they are public fields, and code
            /// outside this class can assign them directly. A direct assignment only changes the
            /// stored value and sends no event, because only SetData calls UpdateBehavior.
            /// </summary>
            public string file_format_conversion { get; private set; } = "";
            //导出设置（平台，格式，分辨率）
            public string export_editor { get; private set; } = "";
            //导出tab（视频导出，设备导出，刻录DVD导出）
            public string export_tab { get; private set; } = "";
            //视频导出的背景色
            public string export_background_color { get; private set; } = "";
            //高级限制弹窗（速度，倒放，转场，遮罩动画，mask，视频遮罩）
            public string limit_popup_window { get; private set; } = "";
            //从手机导入
            public string import_from_phone { get; private set; } = "";
            //使用功能时（导入弹窗，显示遮罩，最低使用要求，最低设备配置要求，导出时的弹窗）（使用引导）
            public string import_duration { get; private set; } = "";
            /// <summary>
            /// This defaults to an empty string like its neighbours. Fields declared further down
            /// without an initializer, such as kwai_publish_click, start as null until SetData sets
            /// them.
            /// </summary>
            public string use_guide { get; private set; } = "";
            //调整（调色，色阶）
            /// <summary>
            /// 调色被调整
            /// </summary>
            public string color_adjusted { get; private set; } = "";
            /// <summary>
            /// 调色确认
            /// </summary>
            public string color_sureed { get; private set; } = "";
            //添加（多轨文字，添加控制鼠标轨迹，添加视频模板）
            public string text_track_count = "";
            public string mouse_control_track = "";
            public string video_templates = "";
            //文字透明度（透明度被调整，透明度确认）
            public string text_opacity_adjusted = "";
            public string text_opacity_sureed = "";
            //vip功能（升级按钮被点击，导出按钮被点击，下订单按钮被点击，激活按钮被点击，激活确定按钮被点击）
            public string upgrade_click = "";
            public string export_click = "";
            public string order_click = "";
            public string activate_click = "";
            public string activate_sure_click = "";
            //内存提醒弹框被点击
            public string memory_tip_click = "";
            //提高音量
            public string voice_heighten = "";
            //背景色
            public string background_color = "";
            //联系 facebook客服按钮
            public string facebook_communication_click = "";
            //声音速度
            public string voice_speed = "";
            //声音类型
            public string voice_type = "";
            //导入视频文件的分辨率
            public string import_wide_high = "";
            //导入视频时长
            public string import_time = "";

            /// <summary>
            /// Like the other entries, this holds whatever string the caller passes. No unit or
            /// format is applied here, so a duration is sent exactly as the caller formatted it.
            /// </summary>
            public string material_download_time = "";

            public string plugin_download_time = "";

            public string tip_convert_btn = "";

            public string vip_watermark_behavior = "";

            public string insert_subtitle_btn = "";

            public string subtitle_style = "";
            //cpu 信息
            public string cpu_info = "";
            // 内存
            public string memory_size = "";
            // “点击引导预览视频”
            public string guide_video_preview = "";
            // "素材库收藏音乐素材的情况，参数如下：素材名字（json格式））"
            public string music_collected_material = "";
            // "素材库收藏动态图层素材的情况，参数如下：素材名字（json格式））"
            public string dlc_collected_material = "";
            // "素材库收藏覆盖素材的情况，参数如下：素材名字（json格式））"
            public string overlay_collected_material = "";
            // "素材库收藏转场素材的情况，参数如下：素材名字（json格式））"
            public string tran_collected_material = "";
            // "素材库收藏滤镜素材的情况，参数如下：素材名字（json格式））"
            public string fliter_collected_material = "";
            // "用户主动购买、续费vip时，打开外置收银台的情况。"
            public string click_open_vip = "";

            /// <summary>
            /// The value is sent under the event name zenvitor_Id, with its mixed case unchanged,
            /// because the switch key and the event name are the same literal.
            /// </summary>
            public string zenvitor_Id = "";
            /// <summary>
            /// This is the one member that starts as "0" rather than empty or null. That is only
            /// its stored default, because SetData replaces it with whatever string arrives and
            /// nothing here adds to it.
            /// </summary>
            public string buy_audio_text_convert_times = "0";

            /// <summary>
            /// 引导点击
            /// </summary>
            public string guide_click = "";
            /// <summary>
            /// 快手发布
            /// </summary>
            public string kwai_publish_click;
            /// <summary>
            /// 导出后快手发布
            /// </summary>
            public string kwai_publish_after_output_click;
            /// <summary>
            /// 设置在右键菜单点击使持续时间等于素材时长填满轨道
            /// </summary>
            public string set_duration_fill_track_by_rightmenu;
            /// <summary>
            /// 教程点击
            /// </summary>
            public string tutorial_click;

            public string subtitle_export_format;
            /// <summary>
            /// srt样式加黑边点击
            /// </summary>
            public string srt_black_border_click;

            public string export_in_edit_page_click;

            public string textStyles;

            public string text_quick_operate;
            /// <summary>
            /// 添加的马赛克类型
            /// </summary>
            public string mosaic_type;
            /// <summary>
            /// 项目数量
            /// </summary>
            public string project_count;
            /// <summary>
            /// 启动问卷
            /// </summary>
            public string startup_questionnaire;
            /// <summary>
            /// 启动反馈
            /// </summary>
            public string startup_feedback;
            /// <summary>
            /// 新建项目
            /// </summary>
            public string new_project;
            /// <summary>
            /// 样式保存
            /// </summary>
            public string style_save;

            public string sound_effect_type;

            public string extract_accompaniment_click;


            /// <summary>
            /// Unlike most collectors, the key here is the event name itself, for example
            /// "export_tab" in and "export_tab" out. Each case stores the value in the matching
            /// member and then calls UpdateBehavior, which sends the value together with the
            /// context fields on the caller's thread. A key with no matching case reaches default
            /// and is ignored. Callers must therefore spell the snake_case name exactly.
            /// </summary>
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    // Each case follows the same two steps, assign and then send. The send reads
                    // the member it just assigned, so the stored value and the sent value are
                    // always the same string.
                    case "file_format_conversion":
                        file_format_conversion = value;
                        BehaviorHelper.UpdateBehavior("file_format_conversion", file_format_conversion);
                        break;
                    case "export_editor":
                        export_editor = value;
                        BehaviorHelper.UpdateBehavior("export_editor", export_editor);
                        break;
                    case "export_tab":
                        export_tab = value;
                        BehaviorHelper.UpdateBehavior("export_tab", export_tab);
                        break;
                    case "export_background_color":
                        export_background_color = value;
                        BehaviorHelper.UpdateBehavior("export_background_color", export_background_color);
                        break;
                    case "limit_popup_window":
                        limit_popup_window = value;
                        BehaviorHelper.UpdateBehavior("limit_popup_window", limit_popup_window);
                        break;
                    case "import_from_phone":
                        import_from_phone = value;
                        BehaviorHelper.UpdateBehavior("import_from_phone", import_from_phone);
                        break;
                    case "use_guide":
                        use_guide = value;
                        BehaviorHelper.UpdateBehavior("use_guide", use_guide);
                        break;
                    case "color_adjusted":
                        color_adjusted = value;
                        BehaviorHelper.UpdateBehavior("color_adjusted", color_adjusted);
                        break;
                    case "color_sureed":
                        color_sureed = value;
                        BehaviorHelper.UpdateBehavior("color_sureed", color_sureed);
                        break;
                    case "text_track_count":
                        text_track_count = value;
                        BehaviorHelper.UpdateBehavior("text_track_count", text_track_count);
                        break;
                    case "mouse_control_track":
                        mouse_control_track = value;
                        BehaviorHelper.UpdateBehavior("mouse_control_track", mouse_control_track);
                        break;
                    case "video_templates":
                        video_templates = value;
                        BehaviorHelper.UpdateBehavior("video_templates", video_templates);
                        break;
                    case "text_opacity_adjusted":
                        text_opacity_adjusted = value;
                        BehaviorHelper.UpdateBehavior("text_opacity_adjusted", text_opacity_adjusted);
                        break;
                    case "text_opacity_sureed":
                        text_opacity_sureed = value;
                        BehaviorHelper.UpdateBehavior("text_opacity_sureed", text_opacity_sureed);
                        break;
                    case "upgrade_click":
                        upgrade_click = value;
                        BehaviorHelper.UpdateBehavior("upgrade_click", upgrade_click);
                        break;
                    case "export_click":
                        export_click = value;
                        BehaviorHelper.UpdateBehavior("export_click", export_click);
                        break;
                    case "order_click":
                        order_click = value;
                        BehaviorHelper.UpdateBehavior("order_click", order_click);
                        break;
                    case "activate_click":
                        activate_click = value;
                        BehaviorHelper.UpdateBehavior("activate_click", activate_click);
                        break;
                    case "activate_sure_click":
                        activate_sure_click = value;
                        BehaviorHelper.UpdateBehavior("activate_sure_click", activate_sure_click);
                        break;
                    case "voice_heighten":
                        voice_heighten = value;
                        BehaviorHelper.UpdateBehavior("voice_heighten", voice_heighten);
                        break;
                    case "background_color":
                        background_color = value;
                        BehaviorHelper.UpdateBehavior("background_color", background_color);
                        break;
                    case "facebook_communication_click":
                        facebook_communication_click = value;
                        BehaviorHelper.UpdateBehavior("facebook_communication_click", facebook_communication_click);
                        break;
                    case "voice_speed":
                        voice_speed = value;
                        BehaviorHelper.UpdateBehavior("voice_speed", voice_speed);
                        break;
                    case "voice_type":
                        voice_type = value;
                        BehaviorHelper.UpdateBehavior("voice_type", voice_type);
                        break;
                    case "import_wide_high":
                        import_wide_high = value;
                        BehaviorHelper.UpdateBehavior("import_wide_high", import_wide_high);
                        break;
                    case "import_time":
                        import_time = value;
                        BehaviorHelper.UpdateBehavior("import_time", import_time);
                        break;
                    // import_duration is declared earlier than import_time, but the order of cases
                    // does not matter, because a switch on string constants picks the case by its
                    // exact text.
                    case "import_duration":
                        import_duration = value;
                        BehaviorHelper.UpdateBehavior("import_duration", import_duration);
                        break;
                    case "material_download_time":
                        material_download_time = value;
                        BehaviorHelper.UpdateBehavior("material_download_time", material_download_time);
                        break;
                    case "plugin_download_time":
                        plugin_download_time = value;
                        BehaviorHelper.UpdateBehavior("plugin_download_time", plugin_download_time);
                        break;
                    case "tip_convert_btn":
                        tip_convert_btn = value;
                        BehaviorHelper.UpdateBehavior("tip_convert_btn", tip_convert_btn);
                        break;
                    case "vip_watermark_behavior":
                        vip_watermark_behavior = value;
                        BehaviorHelper.UpdateBehavior("vip_watermark_behavior", vip_watermark_behavior);
                        break;
                    case "insert_subtitle_btn":
                        insert_subtitle_btn = value;
                        BehaviorHelper.UpdateBehavior("insert_subtitle_btn", insert_subtitle_btn);
                        break;
                    case "subtitle_style":
                        subtitle_style = value;
                        BehaviorHelper.UpdateBehavior("subtitle_style", subtitle_style);
                        break;
                    case "cpu_info":
                        cpu_info = value;
                        BehaviorHelper.UpdateBehavior("cpu_info", cpu_info);
                        break;
                    case "memory_size":
                        memory_size = value;
                        BehaviorHelper.UpdateBehavior("memory_size", memory_size);
                        break;
                    case "guide_video_preview":
                        guide_video_preview = value;
                        BehaviorHelper.UpdateBehavior("guide_video_preview", guide_video_preview);
                        break;
                    case "music_collected_material":
                        music_collected_material = value;
                        BehaviorHelper.UpdateBehavior("music_collected_material", music_collected_material);
                        break;
                    case "dlc_collected_material":
                        dlc_collected_material = value;
                        BehaviorHelper.UpdateBehavior("dlc_collected_material", dlc_collected_material);
                        break;
                    case "overlay_collected_material":
                        overlay_collected_material = value;
                        BehaviorHelper.UpdateBehavior("overlay_collected_material", overlay_collected_material);
                        break;
                    case "tran_collected_material":
                        tran_collected_material = value;
                        BehaviorHelper.UpdateBehavior("tran_collected_material", tran_collected_material);
                        break;
                    case "fliter_collected_material":
                        fliter_collected_material = value;
                        BehaviorHelper.UpdateBehavior("fliter_collected_material", fliter_collected_material);
                        break;
                    case "click_open_vip":
                        click_open_vip = value;
                        BehaviorHelper.UpdateBehavior("click_open_vip", click_open_vip);
                        break;
                    case "zenvitor_Id":
                        zenvitor_Id = value;
                        BehaviorHelper.UpdateBehavior("zenvitor_Id", zenvitor_Id);
                        break;
                    // A call with value "3" replaces the stored "0" and sends "3". The value is
                    // sent as given and nothing is counted here.
                    case "buy_audio_text_convert_times":
                        buy_audio_text_convert_times = value;
                        BehaviorHelper.UpdateBehavior("buy_audio_text_convert_times", buy_audio_text_convert_times);
                        break;
                    case "guide_click":
                        guide_click = value;
                        BehaviorHelper.UpdateBehavior("guide_click", guide_click);
                        break;
                    case "kwai_publish_click":
                        kwai_publish_click = value;
                        BehaviorHelper.UpdateBehavior("kwai_publish_click", kwai_publish_click);
                        break;
                    case "set_duration_fill_track_by_rightmenu":
                        set_duration_fill_track_by_rightmenu = value;
                        BehaviorHelper.UpdateBehavior("set_duration_fill_track_by_rightmenu", set_duration_fill_track_by_rightmenu);
                        break;
                    case "tutorial_click":
                        tutorial_click = value;
                        BehaviorHelper.UpdateBehavior("tutorial_click", tutorial_click);
                        break;
                    case "subtitle_export_format":
                        subtitle_export_format = value;
                        BehaviorHelper.UpdateBehavior("subtitle_export_format", subtitle_export_format);
                        break;
                    case "srt_black_border_click":
                        srt_black_border_click = value;
                        BehaviorHelper.UpdateBehavior("srt_black_border_click", srt_black_border_click);
                        break;
                    case "export_in_edit_page_click":
                        export_in_edit_page_click = value;
                        BehaviorHelper.UpdateBehavior("export_in_edit_page_click", export_in_edit_page_click);
                        break;
                    case "text_quick_operate":
                        text_quick_operate = value;
                        BehaviorHelper.UpdateBehavior("text_quick_operate", text_quick_operate);
                        break;
                    case "mosaic_type":
                        mosaic_type = value;
                        BehaviorHelper.UpdateBehavior("mosaic_type", mosaic_type);
                        break;
                    case "project_count":
                        project_count = value;
                        BehaviorHelper.UpdateBehavior("project_count", project_count);
                        break;
                    case "startup_questionnaire":
                        startup_questionnaire = value;
                        BehaviorHelper.UpdateBehavior("startup_questionnaire", startup_questionnaire);
                        break;
                    case "startup_feedback":
                        startup_feedback = value;
                        BehaviorHelper.UpdateBehavior("startup_feedback", startup_feedback);
                        break;
                    case "new_project":
                        new_project = value;
                        BehaviorHelper.UpdateBehavior("new_project", new_project);
                        break;
                    case "style_save":
                        style_save = value;
                        BehaviorHelper.UpdateBehavior("style_save", style_save);
                        break;
                    case "sound_effect_type":
                        sound_effect_type = value;
                        BehaviorHelper.UpdateBehavior("sound_effect_type", sound_effect_type);
                        break;
                    case "extract_accompaniment_click":
                        extract_accompaniment_click = value;
                        BehaviorHelper.UpdateBehavior("extract_accompaniment_click", extract_accompaniment_click);
                        break;
                    // An unknown key does not throw or log anything, so a mistyped key is visible
                    // only because its event never appears.
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created by the static constructor and shared by every caller for the life of the
        /// process.
        /// </summary>
        public static FunctionUsingBehvior FunctionUsing { get; private set; }

        /// <summary>
        /// 素材时长行为收集
        /// </summary>
        internal class MaterialDurationBehvior
        {
            /// <summary>
            /// All five properties start empty. Each one records the last duration string its
            /// SetData case received.
            /// </summary>
            public string set_text_duration { get; private set; } = "";
            public string set_filter_duration { get; private set; } = "";
            public string set_overlay_duration { get; private set; } = "";
            public string set_transition_duration { get; private set; } = "";
            public string set_picture_duration { get; private set; } = "";

            /// <summary>
            /// Translates the PascalCase keys into event names that carry a set_ prefix, so
            /// "TextDuration" is stored in set_text_duration and sent under that name. Any other
            /// key is ignored.
            /// </summary>
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    case "TextDuration":
                        set_text_duration = value;
                        BehaviorHelper.UpdateBehavior("set_text_duration", set_text_duration);
                        break;
                    case "FilterDuration":
                        set_filter_duration = value;
                        BehaviorHelper.UpdateBehavior("set_filter_duration", set_filter_duration);
                        break;
                    case "OverlayDuration":
                        set_overlay_duration = value;
                        BehaviorHelper.UpdateBehavior("set_overlay_duration", set_overlay_duration);
                        break;
                    case "TransitionDuration":
                        set_transition_duration = value;
                        BehaviorHelper.UpdateBehavior("set_transition_duration", set_transition_duration);
                        break;
                    case "PictureDuration":
                        set_picture_duration = value;
                        BehaviorHelper.UpdateBehavior("set_picture_duration", set_picture_duration);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static MaterialDurationBehvior MaterialDuration { get; private set; }
        /// <summary>
        /// 素材使用行为收集
        /// </summary>
        internal class UseMaterialBehvior
        {
            /// <summary>
            /// Each property keeps the last material name sent for its kind. It starts as an empty
            /// string.
            /// </summary>
            public string add_text_name { get; private set; } = "";
            public string add_filter_name { get; private set; } = "";
            public string add_overlay_name { get; private set; } = "";
            public string add_transition_name { get; private set; } = "";
            public string add_motion_name { get; private set; } = "";
            public string add_music_name { get; private set; } = "";
            /// <summary>
            /// Maps the keys "TextName" through "MusicName" to the add_*_name events and sends the
            /// name unchanged. A repeated name is sent again, because this collector does not
            /// compare the new value with the stored one.
            /// </summary>
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    case "TextName":
                        add_text_name = value;
                        BehaviorHelper.UpdateBehavior("add_text_name", add_text_name);
                        break;
                    case "FilterName":
                        add_filter_name = value;
                        BehaviorHelper.UpdateBehavior("add_filter_name", add_filter_name);
                        break;
                    case "OverlayName":
                        add_overlay_name = value;
                        BehaviorHelper.UpdateBehavior("add_overlay_name", add_overlay_name);
                        break;
                    case "TransitionName":
                        add_transition_name = value;
                        BehaviorHelper.UpdateBehavior("add_transition_name", add_transition_name);
                        break;
                    case "MotionName":
                        add_motion_name = value;
                        BehaviorHelper.UpdateBehavior("add_motion_name", add_motion_name);
                        break;
                    case "MusicName":
                        add_music_name = value;
                        BehaviorHelper.UpdateBehavior("add_music_name", add_music_name);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static UseMaterialBehvior UseMaterial { get; private set; }

        /// <summary>
        /// 调色行为收集
        /// </summary>
        internal class ColorMatchingBehvior
        {
            /// <summary>
            /// The defaults are hue 0, contrast 1.0, brightness 0 and saturation 1.0. These are the
            /// starting points the comparisons in SetData use, so a first call that passes exactly
            /// these values sends nothing.
            /// </summary>
            public double hue_change { get; private set; } = 0;
            public double cont_change { get; private set; } = 1.0;
            public double bright_change { get; private set; } = 0;
            public double sat_change { get; private set; } = 1.0;
            /// <summary>
            /// No code in this class assigns this property, so it stays 0. Every event this
            /// collector raises is sent as color_matching with the literal string "1", whichever
            /// parameter changed.
            /// </summary>
            public int color_matching { get; private set; } = 0;

            /// <summary>
            /// Sends an event only when the new value differs from the stored one, and the stored
            /// value is updated in the same step. With stored Hue 0, a call of ("Hue", 0) does
            /// nothing, ("Hue", 10) sends color_matching "1", and a second ("Hue", 10) does
            /// nothing. The comparison is exact double equality, so 1.0 and 1.0000001 count as a
            /// change.
            /// </summary>
            public void SetData(string key, double value)
            {
                switch (key)
                {
                    // Each of the four cases follows the same compare, store and send pattern, and
                    // only the property being compared changes.
                    case "Hue":
                        if (hue_change != value)
                        {
                            hue_change = value;
                            BehaviorHelper.UpdateBehavior("color_matching", "1");
                        }
                        break;
                    case "Cont":
                        if (cont_change != value)
                        {
                            cont_change = value;
                            BehaviorHelper.UpdateBehavior("color_matching", "1");
                        }
                        break;
                    case "Bright":
                        if (bright_change != value)
                        {
                            bright_change = value;
                            BehaviorHelper.UpdateBehavior("color_matching", "1");
                        }
                        break;
                    case "Sat":
                        if (sat_change != value)
                        {
                            sat_change = value;
                            BehaviorHelper.UpdateBehavior("color_matching", "1");
                        }
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// Compares the four values in a fixed order (hue, contrast, brightness, saturation)
            /// and acts on the first one that differs. That branch stores that value and every
            /// value after it. Because every earlier value already matched, all four stored values
            /// end up equal to the arguments. Only one event is sent per call, even when several
            /// values changed.
            /// </summary>
            public void SetData(double hue, double cont, double bright, double sat)
            {
                // For example, with stored (0, 1.0, 0, 1.0), a call with (0, 1.2, 0.5, 1.0) passes
                // the hue test, takes the contrast branch, stores 1.2, 0.5 and 1.0, and sends
                // color_matching "1" once.
                if (hue_change != hue)
                {
                    hue_change = hue;
                    cont_change = cont;
                    bright_change = bright;
                    sat_change = sat;
                    BehaviorHelper.UpdateBehavior("color_matching", "1");
                }
                else if (cont_change != cont)
                {
                    // Hue is not assigned in this branch because it already matches the argument.
                    cont_change = cont;
                    bright_change = bright;
                    sat_change = sat;
                    BehaviorHelper.UpdateBehavior("color_matching", "1");
                }
                else if (bright_change != bright)
                {
                    // Hue and contrast already match here, so only brightness and saturation need
                    // to be written.
                    bright_change = bright;
                    sat_change = sat;
                    BehaviorHelper.UpdateBehavior("color_matching", "1");
                }
                else if (sat_change != sat)
                {
                    // This is the last test. When all four values match, the call stores nothing
                    // and sends nothing.
                    sat_change = sat;
                    BehaviorHelper.UpdateBehavior("color_matching", "1");
                }
            }
        }

        /// <summary>
        /// This is an instance property with its own initializer, so each BehaviorHelper instance
        /// gets a separate ColorMatchingBehvior with separate stored values. The static constructor
        /// does not create it.
        /// </summary>
        public ColorMatchingBehvior ColorMatching { get; private set; } = new ColorMatchingBehvior();

        /// <summary>
        /// 编辑行为收集
        /// </summary>
        internal class EditBehvior
        {
            /// <summary>
            /// These are integer counters or flags supplied by the caller. They start at 0 and are
            /// sent as their decimal text.
            /// </summary>
            public int edit_mosaic { get; private set; } = 0;
            public int edit_zoom { get; private set; } = 0;
            public int edit_frozen { get; private set; } = 0;
            public int mark_down_point { get; private set; } = 0;
            /// <summary>
            /// Maps "EditMosaic", "EditZoom", "EditFrozen" and "MarkDownPoint" to snake_case
            /// events. The int is stored and then converted with ToString for sending, so 3 is sent
            /// as "3". Any other key is ignored.
            /// </summary>
            public void SetData(string key, int value)
            {
                switch (key)
                {
                    case "EditMosaic":
                        edit_mosaic = value;
                        BehaviorHelper.UpdateBehavior("edit_mosaic", edit_mosaic.ToString());
                        break;
                    case "EditZoom":
                        edit_zoom = value;
                        BehaviorHelper.UpdateBehavior("edit_zoom", edit_zoom.ToString());
                        break;
                    case "EditFrozen":
                        edit_frozen = value;
                        BehaviorHelper.UpdateBehavior("edit_frozen", edit_frozen.ToString());
                        break;
                    case "MarkDownPoint":
                        mark_down_point = value;
                        BehaviorHelper.UpdateBehavior("mark_down_point", mark_down_point.ToString());
                        break;
                    default:
                        break;
                }
            }

        }

        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static EditBehvior Edit { get; private set; }


        /// <summary>
        /// 撤销重做行为收集
        /// </summary>
        internal class UndoRedoBehvior
        {
            /// <summary>
            /// Each property holds the last value sent for its action, starting at 0.
            /// </summary>
            public int undo_option { get; private set; } = 0;
            public int redo_option { get; private set; } = 0;
            /// <summary>
            /// "Undo" and "Redo" map to undo_option and redo_option. The value is not compared with
            /// the stored one, so repeating the same number sends it again.
            /// </summary>
            public void SetData(string key, int value)
            {
                switch (key)
                {
                    case "Undo":
                        undo_option = value;
                        BehaviorHelper.UpdateBehavior("undo_option", undo_option.ToString());
                        break;
                    case "Redo":
                        redo_option = value;
                        BehaviorHelper.UpdateBehavior("redo_option", redo_option.ToString());
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static UndoRedoBehvior UndoRedo { get; private set; }

        /// <summary>
        /// 输出设置的行为收集
        /// </summary>
        internal class OutputSettingBehvior
        {
            /// <summary>
            /// This is stored as text even though SetData receives an int, because the int is
            /// converted before it is assigned.
            /// </summary>
            public string output_quality { get; private set; } = "";
            /// <summary>
            /// The string overload has an empty body, so a call that passes a string value records
            /// and sends nothing. A quality value must be passed as an int to reach the switch
            /// below.
            /// </summary>
            public void SetData(string key, string value)
            {
            }
            /// <summary>
            /// Only "OutputQuality" is recognised. For example, 720 becomes the string "720", is
            /// stored, and is sent as output_quality.
            /// </summary>
            public void SetData(string key, int value)
            {
                switch (key)
                {
                    case "OutputQuality":
                        output_quality = value.ToString();
                        BehaviorHelper.UpdateBehavior("output_quality", output_quality);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static OutputSettingBehvior OutputSetting { get; private set; }

        /// <summary>
        /// 弹窗跳转行为收集
        /// </summary>
        internal class PopupTipsBehvior
        {
            public int file_source_changed { get; private set; } = 0;
            /// <summary>
            /// "FileSourceChanged" stores the int and sends it as text under file_source_changed.
            /// Other keys are ignored.
            /// </summary>
            public void SetData(string key, int value)
            {
                switch (key)
                {
                    case "FileSourceChanged":
                        file_source_changed = value;
                        BehaviorHelper.UpdateBehavior("file_source_changed", file_source_changed.ToString());
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static PopupTipsBehvior PopupTips { get; private set; }

        /// <summary>
        /// 轨道素材行为收集
        /// </summary>
        internal class TrackItemBehvior
        {
            public string track_item_drag { get; private set; } = "";
            public string full_track { get; private set; } = "";
            /// <summary>
            /// "DragItem" and "FullTrack" map to track_item_drag and full_track. Calling ToString
            /// on a string returns the same string, so the value is sent unchanged.
            /// </summary>
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    case "DragItem":
                        track_item_drag = value;
                        BehaviorHelper.UpdateBehavior("track_item_drag", track_item_drag.ToString());
                        break;
                    case "FullTrack":
                        full_track = value;
                        BehaviorHelper.UpdateBehavior("full_track", full_track.ToString());
                        break;
                    default:
                        break;
                }
            }
            /// <summary>
            /// The int overload has an empty body, so an int value for these keys is neither stored
            /// nor sent.
            /// </summary>
            public void SetData(string key, int value)
            {

            }
        }

        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static TrackItemBehvior TrackItem { get; private set; }

        /// <summary>
        /// 录制行为收集
        /// </summary>
        internal class RecordBehvior
        {
            /// <summary>
            /// record_type keeps the last recording type received. record_reduce_noise starts at 1,
            /// and no code in this class assigns it.
            /// </summary>
            public string record_type { get; private set; } = "";
            public int record_reduce_noise { get; private set; } = 1;
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    // "Record" stores the value as record_type and sends it under that name.
                    case "Record":
                        record_type = value;
                        BehaviorHelper.UpdateBehavior("record_type", record_type.ToString());
                        break;
                    // This case sends the fixed string "1" under record_reduce_noise and does not
                    // use the value argument or change any stored property.
                    case "ReduceNoise":
                        BehaviorHelper.UpdateBehavior("record_reduce_noise", "1");
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static RecordBehvior Record { get; private set; }

        /// <summary>
        /// 启动文件加载时间
        /// </summary>
        internal class TimeBehvior
        {
            /// <summary>
            /// Each property keeps the last timing string for its phase of startup or loading.
            /// Values are stored as the caller formatted them, with no unit added.
            /// </summary>
            public string first_part_startup_time { get; private set; } = "";
            public string second_part_startup_time { get; private set; } = "";
            public string project_part_startup_time { get; private set; } = "";
            public string open_project { get; private set; } = "";
            public string fileload { get; private set; } = "";
            /// <summary>
            /// Maps "FirstPartStart", "SecondPartStart", "ProjectPartStart", "OpenProject" and
            /// "FileLoad" to their snake_case events. Each is sent synchronously through
            /// UpdateBehavior, so a timing call made during startup waits for that submission
            /// before it returns.
            /// </summary>
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    case "FirstPartStart":
                        first_part_startup_time = value;
                        BehaviorHelper.UpdateBehavior("first_part_startup_time", first_part_startup_time.ToString());
                        break;
                    case "SecondPartStart":
                        second_part_startup_time = value;
                        BehaviorHelper.UpdateBehavior("second_part_startup_time", second_part_startup_time.ToString());
                        break;
                    case "ProjectPartStart":
                        project_part_startup_time = value;
                        BehaviorHelper.UpdateBehavior("project_part_startup_time", project_part_startup_time.ToString());
                        break;
                    case "OpenProject":
                        open_project = value;
                        BehaviorHelper.UpdateBehavior("open_project", open_project.ToString());
                        break;
                    case "FileLoad":
                        fileload = value;
                        BehaviorHelper.UpdateBehavior("fileload", fileload.ToString());
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static TimeBehvior Time { get; private set; }

        /// <summary>
        /// 上传行为收集
        /// </summary>
        internal class UploadBehvior
        {
            public string upload_info { get; private set; } = "";
            /// <summary>
            /// Only "UploadInfo" is recognised. It is stored in upload_info and sent under that
            /// name, and any other key is ignored.
            /// </summary>
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    case "UploadInfo":
                        upload_info = value;
                        BehaviorHelper.UpdateBehavior("upload_info", upload_info.ToString());
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// These properties have no initializer and start as null. Each SetData case stores the
        /// incoming string and sends it under a snake_case name.
        /// </summary>
        internal class TextAudioConvertBehvior
        {
            /// <summary>
            /// 文本转语音
            /// </summary>
            public string text_to_speech { get; private set; }
            /// <summary>
            /// 语音转文本
            /// </summary>
            public string speech_to_text { get; private set; }
            /// <summary>
            /// 视频提取字幕
            /// </summary>
            public string video_extract_subtitles { get; private set; }
            /// <summary>
            /// 语音文本转化按钮
            /// </summary>
            public string audio_text_convert_button { get; private set; }
            /// <summary>
            /// 文本转语音成功数
            /// </summary>
            public string time_convert_to_speech { get; private set; }
            /// <summary>
            /// 语音文本转化成功数
            /// </summary>
            public string time_speech_text { get; private set; }
            /// <summary>
            /// 文本转语音转化文字个数
            /// </summary>
            public string text_length_user_want_to_convert { get; private set; }

            /// <summary>
            /// This switch has no default branch, but the effect is the same as in the other
            /// collectors, because an unmatched key runs no case and the method returns.
            /// </summary>
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    case "Text2Audio":
                        text_to_speech = value;
                        BehaviorHelper.UpdateBehavior("text_to_speech", text_to_speech.ToString());
                        break;
                    case "Audio2Text":
                        speech_to_text = value;
                        BehaviorHelper.UpdateBehavior("speech_to_text", speech_to_text.ToString());
                        break;
                    case "Video2Text":
                        video_extract_subtitles = value;
                        BehaviorHelper.UpdateBehavior("video_extract_subtitles", video_extract_subtitles.ToString());
                        break;
                    case "AudioTextConvertButton":
                        audio_text_convert_button = value;
                        BehaviorHelper.UpdateBehavior("audio_text_convert_button", audio_text_convert_button.ToString());
                        break;
                    // Note the key spelling "Text2AideoSuccess". Callers must pass this exact text
                    // to reach time_convert_to_speech, because a key spelled "Text2AudioSuccess"
                    // would match no case.
                    case "Text2AideoSuccess":
                        time_convert_to_speech = value;
                        BehaviorHelper.UpdateBehavior("time_convert_to_speech", time_convert_to_speech.ToString());
                        break;
                    case "TimeSpeechText":
                        time_speech_text = value;
                        BehaviorHelper.UpdateBehavior("time_speech_text", time_speech_text.ToString());
                        break;
                    // "Text2AudioConvertLength" sends the length value as the caller formatted it
                    // under text_length_user_want_to_convert.
                    case "Text2AudioConvertLength":
                        text_length_user_want_to_convert = value;
                        BehaviorHelper.UpdateBehavior("text_length_user_want_to_convert", text_length_user_want_to_convert.ToString());
                        break;
                }
            }
        }

        /// <summary>
        /// 音乐库打点
        /// </summary>
        internal class MusicClubBehvior
        {
            public int click_music_club { get; private set; } = 0;

            /// <summary>
            /// "ClickMusicClub" stores the int and sends its decimal text under click_music_club.
            /// The value is passed through, not incremented here.
            /// </summary>
            public void SetData(string key, int value)
            {
                switch (key)
                {
                    case "ClickMusicClub":
                        click_music_club = value;
                        BehaviorHelper.UpdateBehavior("click_music_club", click_music_club.ToString());
                        break;
                    default:
                        break;
                }
            }
        }


        /// <summary>
        /// 导出来源素材统计
        /// </summary>
        internal class SourceMaterialOutputCountBehvior
        {
            /// <summary>
            /// 导出文本来源素材
            /// </summary>
            public int text_source_meterial_count { get; private set; } = 0;
            /// <summary>
            /// "TextCount" stores the caller's count and sends it under text_source_meterial_count.
            /// The event name keeps the "meterial" spelling, so any query of the data must use that
            /// exact name.
            /// </summary>
            public void SetData(string key, int value)
            {
                switch (key)
                {
                    case "TextCount":
                        text_source_meterial_count = value;
                        BehaviorHelper.UpdateBehavior("text_source_meterial_count", text_source_meterial_count.ToString());
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Both of these are created in the static constructor, even though they are declared after
        /// their classes.
        /// </summary>
        public static TextAudioConvertBehvior TextAudioConvert { get; private set; }
        public static SourceMaterialOutputCountBehvior SourceMaterialOutputCount { get; private set; }

        /// <summary>
        /// 画面运动预览统计
        /// </summary>
        internal class PictureMotionPreviewBehvior
        {
            /// <summary>
            /// 大画面运动预览
            /// </summary>
            public string main_picture_motion_click { get; private set; } = "None";
            /// <summary>
            /// 小画面运动预览
            /// </summary>
            public string vice_picture_motion_click { get; private set; } = "None";
            /// <summary>
            ///点击次数
            /// </summary>
            public string picture_motion_click { get; private set; } = "None";
            /// <summary>
            /// The properties above start as "None" rather than empty. Each recognised key
            /// overwrites its property and sends the value without comparing it with the previous
            /// one, so repeated clicks are all sent.
            /// </summary>
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    case "MainPictureMotionClicked":
                        main_picture_motion_click = value;
                        BehaviorHelper.UpdateBehavior("main_picture_motion_click", main_picture_motion_click);
                        break;
                    case "VicePictureMotionClicked":
                        vice_picture_motion_click = value;
                        BehaviorHelper.UpdateBehavior("vice_picture_motion_click", vice_picture_motion_click);
                        break;
                    case "PictureMotionClicked":
                        picture_motion_click = value;
                        BehaviorHelper.UpdateBehavior("picture_motion_click", picture_motion_click);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static PictureMotionPreviewBehvior PictureMotionPreview { get; private set; }

        /// <summary>
        /// 音乐库打点统计
        /// </summary>
        public static MusicClubBehvior MusicClub { get; private set; }

        /// <summary>
        /// 重命名统计
        /// </summary>
        internal class RenameBehvior
        {
            /// <summary>
            /// 自定义文字模板重命名
            /// </summary>
            public int custom_text_template_rename { get; private set; } = 0;
            /// <summary>
            /// 复制文字样式到所有素材
            /// </summary>
            public int copy_text_style_to_all { get; private set; } = 0;

            /// <summary>
            /// "TextTemplateRename" and "CopyTextStyleToAll" map to custom_text_template_rename and
            /// copy_text_style_to_all. The int is stored and sent as text.
            /// </summary>
            public void SetData(string key, int value)
            {
                switch (key)
                {
                    case "TextTemplateRename":
                        custom_text_template_rename = value;
                        BehaviorHelper.UpdateBehavior("custom_text_template_rename", custom_text_template_rename.ToString());
                        break;
                    case "CopyTextStyleToAll":
                        copy_text_style_to_all = value;
                        BehaviorHelper.UpdateBehavior("copy_text_style_to_all", copy_text_style_to_all.ToString());
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static RenameBehvior Rename { get; private set; }

        /// <summary>
        /// 启动模板统计
        /// </summary>
        internal class CustomTemplateBehvior
        {
            /// <summary>
            /// 视频模板使用情况
            /// </summary>
            public string custom_template_type { get; private set; } = "";

            /// <summary>
            /// "CustomTemplateType" stores the value and sends it under custom_template_type. Other
            /// keys are ignored.
            /// </summary>
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    case "CustomTemplateType":
                        custom_template_type = value;
                        BehaviorHelper.UpdateBehavior("custom_template_type", custom_template_type.ToString());
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static CustomTemplateBehvior CustomTemplate { get; private set; }

        /// <summary>
        /// Records the OpenGL renderer string and a support value supplied by the caller. This code
        /// does not query the graphics system itself.
        /// </summary>
        internal class OpenGLBehvior
        {
            public string opengl_renderer { get; private set; } = "";
            public string opengl_support { get; private set; } = "";

            /// <summary>
            /// The keys "OpenGLRenderer" and "OpenglSupport" differ in case, and the switch
            /// compares them exactly, so callers must match each spelling.
            /// </summary>
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    case "OpenGLRenderer":
                        opengl_renderer = value;
                        BehaviorHelper.UpdateBehavior("opengl_renderer", opengl_renderer.ToString());
                        break;
                    case "OpenglSupport":
                        opengl_support = value;
                        BehaviorHelper.UpdateBehavior("opengl_support", opengl_support.ToString());
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static OpenGLBehvior OpenGL { get; private set; }

        internal class WaringBehvior
        {
            public string pirate_click { get; private set; } = "";
            /// <summary>
            /// Only "PirateClick" stores a value. The other cases forward the value without keeping
            /// it, so this collector's only state is pirate_click.
            /// </summary>
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    // 如果调用弹出提示窗口方法弹出",用户使用盗版客户端"
                    case "PirateClick":
                        pirate_click = value;
                        BehaviorHelper.UpdateBehavior("pirate_click", pirate_click.ToString());
                        break;
                    // Some keys here are already snake_case and are sent under the same name.
                    // Others, such as "OpenFileError" and "DirTooLong", are renamed to
                    // open_file_error and dir_too_long.
                    case "invalid_signature":
                        BehaviorHelper.UpdateBehavior("invalid_signature", value);
                        break;
                    case "OpenFileError":
                        BehaviorHelper.UpdateBehavior("open_file_error", value.ToString());
                        break;
                    case "create_dir_failed":
                        BehaviorHelper.UpdateBehavior("create_dir_failed", value);
                        break;
                    case "DirTooLong":
                        BehaviorHelper.UpdateBehavior("dir_too_long", value);
                        break;
                    case "guide_click_waring":
                        BehaviorHelper.UpdateBehavior("guide_click_waring", value);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static WaringBehvior Waring { get; private set; }
        /// <summary>
        /// 软件一些报错细节
        /// </summary>
        internal class ErrorBehvior
        {
            /// <summary>
            /// 错误名称 插件初始化失败&每次插件，转码报错 
            /// </summary>

            public string error_name { set; get; }
            /// <summary>
            /// 友好错误提示 点确定是哪，什么情况，展示的- txt
            /// </summary>
            public string error_message { set; get; }
            /// <summary>
            /// 错误的详细描述 错误的详细描
            /// </summary>
            public string error_detail { set; get; }


            /// <summary>
            /// The caller fills the three public properties first and then calls this method,
            /// because SetData reads the object's current state and takes no arguments.
            /// </summary>
            public void SetData()
            {

                // ServiceStack's ToJson serializes this whole object into one JSON string. That
                // string then becomes the value of a single "error" entry, so the sent payload
                // carries JSON text inside a JSON string value.
                string dataOutput = this.ToJson();
                // Uses the simple path, so the error event leaves the calling thread through a
                // background task and does not include the is_vip, is_login or apptype fields.
                BehaviorHelper.UpdateSimpleBehavior("error", dataOutput);

            }

        }
        /// <summary>
        /// 绿幕抠图一些统计
        /// </summary>
        internal class GreenCurtainBehvior
        {
            /// <summary>
            /// 点击绿幕抠像按钮
            /// </summary>
            public int click_green_curtain_button { get; private set; } = 1;
            /// <summary>
            /// 抠像效果保存按钮
            /// </summary>
            public int save_green_curtain_effect { get; private set; } = 1;

            /// <summary>
            /// The two properties start at 1 and are never reassigned. Each recognised key sends
            /// the caller's int as text under the same name without storing it.
            /// </summary>
            public void SetData(string key, int value)
            {
                switch (key)
                {
                    case "click_green_curtain_button":
                        BehaviorHelper.UpdateBehavior("click_green_curtain_button", value.ToString());
                        break;
                    case "save_green_curtain_effect":
                        BehaviorHelper.UpdateBehavior("save_green_curtain_effect", value.ToString());
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static GreenCurtainBehvior GreenCurtain { get; private set; }

        internal class FunnelBehvior
        {
            /// <summary>
            /// Splits events by sender. The startup keys ("StartBegin" and the start_duration_part
            /// entries) go through UpdateSimpleBehavior, which runs on a task and does not wait.
            /// The remaining keys go through UpdateBehavior and are submitted before the call
            /// returns. Nothing is stored, so the same key can be sent any number of times.
            /// </summary>
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    // "StartBegin" is the only startup key that is renamed, to start_begin. The
                    // part keys are already in their sent form.
                    case "StartBegin":
                        BehaviorHelper.UpdateSimpleBehavior("start_begin", value);
                        break;
                    case "start_duration_part1_1":
                        BehaviorHelper.UpdateSimpleBehavior("start_duration_part1_1", value);
                        break;
                    case "start_duration_part1_2":
                        BehaviorHelper.UpdateSimpleBehavior("start_duration_part1_2", value);
                        break;
                    case "start_duration_part1_3":
                        BehaviorHelper.UpdateSimpleBehavior("start_duration_part1_3", value);
                        break;
                    case "start_duration_part1_4":
                        BehaviorHelper.UpdateSimpleBehavior("start_duration_part1_4", value);
                        break;
                    case "start_duration_part2_1":
                        BehaviorHelper.UpdateSimpleBehavior("start_duration_part2_1", value);
                        break;
                    case "start_duration_part2_2":
                        BehaviorHelper.UpdateSimpleBehavior("start_duration_part2_2", value);
                        break;
                    // From here on, events use the full context set, including VIP and login
                    // state. "TrackOption" is the one key renamed with a different stem,
                    // do_track_option.
                    case "TrackOption":
                        BehaviorHelper.UpdateBehavior("do_track_option", value);
                        break;
                    case "SaveProject":
                        BehaviorHelper.UpdateBehavior("save_project", value);
                        break;
                    case "Exit":
                        BehaviorHelper.UpdateBehavior("exit", value);
                        break;
                    case "ImportFileBegin":
                        BehaviorHelper.UpdateBehavior("import_file_begin", value);
                        break;
                    case "ImportFileEnd":
                        BehaviorHelper.UpdateBehavior("import_file_end", value);
                        break;
                    case "LoadingOrder":
                        BehaviorHelper.UpdateBehavior("loading_order", value);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Created by the static constructor.
        /// </summary>
        public static FunnelBehvior Funnel { get; private set; }

        /// <summary>
        /// Created in the static constructor, although this property is declared apart from its
        /// class.
        /// </summary>
        public static UploadBehvior Upload { get; private set; }

        /// <summary>
        /// This is the synchronous sender used by most collectors. It builds one dictionary from
        /// the event pair plus context fields, serializes it, logs it, and submits it under
        /// uploadLock on the caller's thread. Any exception from building, serializing or
        /// submitting is caught and logged, so SetData callers never see it and the event is lost.
        /// </summary>
        private static void UpdateBehavior(string key, string value)
        {
            try
            {
                // The epoch is taken as UTC and subtracted from the current UTC time, which gives
                // seconds since the Unix epoch whatever the local offset or daylight saving time.
                // 00:00:30 UTC on the epoch day would give 30.
                DateTime dtStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                TimeSpan toNow = DateTime.UtcNow - dtStart;
                // The cast to long drops the fractional seconds, so 30.9 seconds after the epoch
                // becomes 30. The timestamp has one-second resolution.
                var timestamp = (long)toNow.TotalSeconds;
                // Turns the single event pair into a Dictionary<string, string> with exactly one
                // entry, so the event key comes first and the context fields are added after it.
                var dictionary = (new[] { new { key = key, value = value } }).ToDictionary(items => items.key, items => items.value);
                // Dictionary.Add throws on a duplicate key. An event named setup_guid, version,
                // is_vip, is_login, language, apptype, country or time_stamp would therefore throw
                // here, and the catch below logs it without sending anything.
                dictionary.Add("setup_guid", App.SetupGuid);
                dictionary.Add("version", App.Version.ToString());
                // The null-conditional chain yields null when ViewModelLocator.Instance or its
                // Passport is null, for example early in startup. The entry is then added with a
                // null value rather than "False".
                dictionary.Add("is_vip", ViewModelLocator.Instance?.Passport?.IsActivated.ToString());
                dictionary.Add("is_login", ViewModelLocator.Instance?.Passport?.IsLogin.ToString());
                dictionary.Add("language", ConfigFiles.Language);
                dictionary.Add("apptype", ConfigFiles.AppType);
                // This uses the English name of the thread's UI culture, for example "English
                // (United States)". It reflects the UI language of the current thread, not a
                // detected location.
                dictionary.Add("country", System.Threading.Thread.CurrentThread?.CurrentUICulture?.EnglishName);
                dictionary.Add("time_stamp", timestamp.ToString());
                // Wrapping the dictionary in a one-element array makes the payload a JSON array,
                // of the form [{"key":"value",...}]. All the senders here produce the same shape.
                string UpLoadData = new[] { dictionary }.ToJson();
                string uploadInfo = $"Upload data:{UpLoadData}";
                // This is logged before the lock is taken, so debug log entries from concurrent
                // callers may appear in a different order than the submissions.
                AnotarLogger.Debug($"{uploadInfo}");
                // The submission happens inside the lock on the calling thread. This call does not
                // return until any other in-flight submission and this one have both finished.
                lock (uploadLock)
                {
                    SubmitUserBehaviorService.SubmitUserBehaviorData(UpLoadData, "", "");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the payload or the stack trace.
                string uploadInfo = $"Upload data error:{ex.Message}";
                AnotarLogger.Error($"{uploadInfo}");
            }
        }
        /// <summary>
        /// Public entry for a single key and value. It runs the same synchronous path as the
        /// collectors, with the same context fields and the same reserved key names.
        /// </summary>
        public static void UploadBehavior(string key, string value)
        {
            UpdateBehavior(key, value);
        }


        /// <summary>
        /// Sends a caller-built dictionary with context fields and, when the user is logged in, a
        /// userID. The fields are added to the caller's own dictionary, so it changes on return and
        /// cannot be passed again unchanged: the second Add of "setup_guid" would throw and be
        /// logged. Serialization happens later on a task, so the caller must not modify the
        /// dictionary after this call.
        /// </summary>
        public static void UploadBehavior(Dictionary<object, object> dictionary)
        {
            // An empty dictionary returns at once and sends nothing. A null dictionary throws a
            // NullReferenceException here, before the try, so that exception reaches the caller.
            if (dictionary.Count == 0) return;
            try
            {
                DateTime dtStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                TimeSpan toNow = DateTime.UtcNow - dtStart;
                var timestamp = (long)toNow.TotalSeconds;
                // The same reserved names apply as in UpdateBehavior. If the caller already
                // supplied any of them, Add throws, the catch logs it, and no task is started.
                dictionary.Add("setup_guid", App.SetupGuid);
                dictionary.Add("version", App.Version.ToString());
                dictionary.Add("is_vip", ViewModelLocator.Instance?.Passport?.IsActivated.ToString());
                dictionary.Add("is_login", ViewModelLocator.Instance?.Passport?.IsLogin.ToString());
                dictionary.Add("language", ConfigFiles.Language);
                dictionary.Add("apptype", ConfigFiles.AppType);
                dictionary.Add("country", System.Threading.Thread.CurrentThread?.CurrentUICulture?.EnglishName);
                dictionary.Add("time_stamp", timestamp.ToString());

                //添加登录用户ID
                if (ViewModelLocator.Instance?.Passport?.IsLogin == true)
                {
                    // This runs only when IsLogin is exactly true. A null Instance or Passport
                    // makes the comparison false, so no userID entry is added.
                    dictionary.Add("userID", ViewModelLocator.Instance.Passport.UserId);
                }

                // The calling thread returns after the context fields are added. Serialization,
                // logging and submission run later on a task scheduled by Task.Factory.StartNew.
                Task.Factory.StartNew(() =>
                {
                    // Serialization happens on the task, so it reads the dictionary as it is when
                    // the task runs, not as it was when UploadBehavior returned.
                    string UpLoadData = new[] { dictionary }.ToJson();
                    // The task takes the same lock as the synchronous path, so a background
                    // submission can delay a later synchronous UpdateBehavior call.
                    lock (uploadLock)
                    {
                        string uploadInfo = $"Upload data:{UpLoadData}";
                        AnotarLogger.Debug($"{uploadInfo}");
                        SubmitUserBehaviorService.SubmitUserBehaviorData(UpLoadData, "", "");
                    }
                });
            }
            catch (Exception ex)
            {
                string uploadInfo = $"Upload data error:{ex.Message}";
                AnotarLogger.Error($"{uploadInfo}");
            }
        }

        /// <summary>
        /// This is the same as the dictionary overload above except that it adds no userID. Inside
        /// the lock it submits the payload twice, first to SubmitUserBehaviorService and then to
        /// Report with the given appId.
        /// </summary>
        public static void UploadBehavior(Dictionary<object, object> dictionary, int appId)
        {
            if (dictionary.Count == 0) return;
            try
            {
                DateTime dtStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                TimeSpan toNow = DateTime.UtcNow - dtStart;
                var timestamp = (long)toNow.TotalSeconds;
                dictionary.Add("setup_guid", App.SetupGuid);
                dictionary.Add("version", App.Version.ToString());
                dictionary.Add("is_vip", ViewModelLocator.Instance?.Passport?.IsActivated.ToString());
                dictionary.Add("is_login", ViewModelLocator.Instance?.Passport?.IsLogin.ToString());
                dictionary.Add("language", ConfigFiles.Language);
                dictionary.Add("apptype", ConfigFiles.AppType);
                dictionary.Add("country", System.Threading.Thread.CurrentThread?.CurrentUICulture?.EnglishName);
                dictionary.Add("time_stamp", timestamp.ToString());
                Task.Factory.StartNew(() =>
                {
                    string UpLoadData = new[] { dictionary }.ToJson();
                    lock (uploadLock)
                    {
                        string uploadInfo = $"Upload data:{UpLoadData}";
                        AnotarLogger.Debug($"{uploadInfo}");
                        SubmitUserBehaviorService.SubmitUserBehaviorData(UpLoadData, "", "");
                        // Report receives the same JSON string, and the call happens while the
                        // lock is still held, so both submissions complete before another payload
                        // can start.
                        Report.SubmitUserBehaviorData(UpLoadData, appId, "", "");
                    }
                });
            }
            catch (Exception ex)
            {
                string uploadInfo = $"Upload data error:{ex.Message}";
                AnotarLogger.Error($"{uploadInfo}");
            }
        }
        /// <summary>
        /// A lighter sender used by the error and startup events. It adds only setup_guid,
        /// language, version, country and time_stamp, then serializes and submits on a task. The
        /// caller never waits for the submission.
        /// </summary>
        private static void UpdateSimpleBehavior(string key, string value)
        {
            try
            {
                DateTime dtStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                TimeSpan toNow = DateTime.UtcNow - dtStart;
                var timestamp = (long)toNow.TotalSeconds;
                var dictionary = (new[] { new { key = key, value = value } }).ToDictionary(items => items.key, items => items.value);
                // A key that matches one of these five names makes Add throw. The catch logs it
                // and no task is started.
                dictionary.Add("setup_guid", App.SetupGuid);
                dictionary.Add("language", ConfigFiles.Language);
                dictionary.Add("version", App.Version.ToString());
                dictionary.Add("country", System.Threading.Thread.CurrentThread?.CurrentUICulture?.EnglishName);
                dictionary.Add("time_stamp", timestamp.ToString());

                // Errors during building are caught and logged below, while serialization and
                // submission happen on the task under uploadLock, as in the dictionary overloads.
                Task.Factory.StartNew(() =>
                {
                    string UpLoadData = new[] { dictionary }.ToJson();
                    lock (uploadLock)
                    {
                        string uploadInfo = $"Upload data:{UpLoadData}";
                        AnotarLogger.Debug($"{uploadInfo}");
                        SubmitUserBehaviorService.SubmitUserBehaviorData(UpLoadData, "", "");
                    }
                });
            }
            catch (Exception ex)
            {
                string uploadInfo = $"Upload data error:{ex.Message}";
                AnotarLogger.Error($"{uploadInfo}");
            }
        }

        /// <summary>
        /// 素材运动和遮罩打点
        /// </summary>
        internal class MaskMotionBehvior
        {
            /// <summary>
            /// 大画面运动
            /// </summary>
            public string picture_motion_big { get; private set; } = "None";
            /// <summary>
            /// 小画面运动
            /// </summary>
            public string picture_motion_small { get; private set; } = "None";
            /// <summary>
            /// 图片遮罩运动
            /// </summary>
            public string picture_mask { get; private set; } = "None";
            /// <summary>
            /// 视频遮罩遮罩运动
            /// </summary>
            public string video_mask { get; private set; } = "None";
            /// <summary>
            /// Sends an event only when the value differs from the stored one. The stored defaults
            /// are "None", so a first ("MainPictureMotion", "None") sends nothing,
            /// ("MainPictureMotion", "Zoom") sends picture_motion_big, and a repeat of "Zoom" is
            /// skipped. The comparison is ordinal string equality, so a change in case counts as a
            /// change.
            /// </summary>
            public void SetData(string key, string value)
            {
                switch (key)
                {
                    case "MainPictureMotion":
                        // The key "MainPictureMotion" differs from the "MainPictureMotionClicked"
                        // key used by the picture motion preview collector, and the event name
                        // here is picture_motion_big.
                        if (picture_motion_big != value)
                        {
                            picture_motion_big = value;
                            BehaviorHelper.UpdateBehavior("picture_motion_big", picture_motion_big);
                        }
                        break;
                    case "VicePictureMotion":
                        if (picture_motion_small != value)
                        {
                            picture_motion_small = value;
                            BehaviorHelper.UpdateBehavior("picture_motion_small", picture_motion_small);
                        }
                        break;
                    case "PictureMask":
                        if (picture_mask != value)
                        {
                            picture_mask = value;
                            BehaviorHelper.UpdateBehavior("picture_mask", picture_mask);
                        }
                        break;
                    case "VideoMask":
                        if (video_mask != value)
                        {
                            video_mask = value;
                            BehaviorHelper.UpdateBehavior("video_mask", video_mask);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// This is an instance property with its own initializer, like ColorMatching. Its
        /// duplicate-suppressing state therefore belongs to a single BehaviorHelper instance.
        /// </summary>
        public MaskMotionBehvior MaskMotion { get; private set; } = new MaskMotionBehvior();

        internal class SoundVideoBehvior
        {
            /// <summary>
            /// video_speed and audio_speed have public setters, and SetData neither reads nor sends
            /// them. Only speed_value takes part in the change check.
            /// </summary>
            public double video_speed { get; set; } = 1.0;
            public double audio_speed { get; set; } = 1.0;
            public double speed_value { get; set; } = 1.0;

            /// <summary>
            /// "Speed" sends an event only when the value differs exactly from the stored one,
            /// which starts at 1.0. So ("Speed", 1.0) sends nothing and ("Speed", 2.0) sends
            /// speed_value.
            /// </summary>
            public void SetData(string key, double value)
            {
                switch (key)
                {
                    case "Speed":
                        if (speed_value != value)
                        {
                            speed_value = value;
                            // The double is formatted with the current culture, so 1.5 can be sent
                            // as "1,5" on systems whose culture uses a decimal comma.
                            BehaviorHelper.UpdateBehavior("speed_value", speed_value.ToString());
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// This is an instance property, created together with the BehaviorHelper instance that
        /// holds it.
        /// </summary>
        public SoundVideoBehvior SoundVideo { get; private set; } = new SoundVideoBehvior();

    }
}
