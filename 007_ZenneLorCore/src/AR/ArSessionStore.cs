/*
 * Holds the current AR session state in one shared object: status, config, image source, pipeline,
 * camera name and error text. Each internal setter assigns one value and then raises Changed, so
 * listeners re-read whichever properties they need.
 */
using System;
using VelvoVo.ZenneLor.Contracts.AR;

namespace VelvoVo.ZenneLor.Core.AR
{
    /// <summary>
    /// 現在の AR セッション状態や接続状態、エラーを保持する。イベントで状態変化を通知する。
    /// </summary>
    public sealed class ArSessionStore
    {
        /// <summary>
        /// Carries no arguments, so handlers must read the properties again. It fires even when the
        /// new value equals the old one.
        /// </summary>
        public event Action Changed;

        public ArSessionStatus Status { get; private set; }

        public ArConfigDto Config { get; private set; }

        public ImageSourceTypeDto ActiveImageSource { get; private set; }

        public InferencePipelineDto ActivePipeline { get; private set; }

        public string ActiveCameraName { get; private set; }

        public string ErrorMessage { get; private set; }

        internal void SetStatus(ArSessionStatus status)
        {
            Status = status;
            // Any status change wipes the last error text. ErrorMessage is set only by SetError,
            // so it lasts only until the next SetStatus call.
            ErrorMessage = null;
            Changed?.Invoke();
        }

        internal void SetConfig(ArConfigDto config)
        {
            Config = config;
            Changed?.Invoke();
        }

        internal void SetActiveImageSource(ImageSourceTypeDto type)
        {
            ActiveImageSource = type;
            Changed?.Invoke();
        }

        internal void SetActiveCamera(string name)
        {
            ActiveCameraName = name;
            Changed?.Invoke();
        }

        internal void SetActivePipeline(InferencePipelineDto pipeline)
        {
            ActivePipeline = pipeline;
            Changed?.Invoke();
        }

        internal void SetError(string message)
        {
            Status = ArSessionStatus.Error;
            ErrorMessage = message;
            Changed?.Invoke();
        }
    }
}
