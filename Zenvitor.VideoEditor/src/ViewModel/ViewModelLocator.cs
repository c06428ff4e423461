/*
 * Provides a lazily created, thread-safe singleton. On first access it registers the
 * file-association services and the main view models as lazy singletons in the Splat locator, and
 * it exposes those view models as properties. Cleanup saves the source area's data, disposes this
 * instance and the locator, and then saves settings and language.
 */
using Zenvitor.VideoEditor.Components.Orc.FileAssociation.Services;
using Zenvitor.VideoEditor.Components.Orc.FileAssociation.Services.Interfaces;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using ReactiveUI;
using Splat;
using System;
using System.Reactive.Disposables;

namespace Zenvitor.VideoEditor.ViewModel
{
    internal class ViewModelLocator : ReactiveObjectEx
    {
        private static readonly Lazy<ViewModelLocator> LazyInstance;

        static ViewModelLocator()
        {
            // ExecutionAndPublication runs the constructor, and so the registrations, exactly
            // once, even if several threads make the first access at the same time.
            LazyInstance = new Lazy<ViewModelLocator>(() => new ViewModelLocator(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        }


        private ViewModelLocator()
        {
            Locator.CurrentMutable.RegisterLazySingleton(() => new ApplicationRegistrationService(), typeof(IApplicationRegistrationService));
            Locator.CurrentMutable.RegisterLazySingleton(() => new FileAssociationService(), typeof(IFileAssociationService));

            // Each view model is added to Disposer only when it is first resolved, so disposing
            // this locator disposes just those that were created.
            Locator.CurrentMutable.RegisterLazySingleton(() => new WindowMainViewModel().DisposeWith(Disposer));
            Locator.CurrentMutable.RegisterLazySingleton(() => new PlayerViewModel().DisposeWith(Disposer));
            Locator.CurrentMutable.RegisterLazySingleton(() => new OperatingViewModel().DisposeWith(Disposer));
            Locator.CurrentMutable.RegisterLazySingleton(() => new SourceCategoryViewModel().DisposeWith(Disposer));
            Locator.CurrentMutable.RegisterLazySingleton(() => new PassportViewModel().DisposeWith(Disposer));
        }

        public static ViewModelLocator Instance => LazyInstance.Value;

        /// <summary>
        /// These properties resolve through Locator on every access and return the same lazy
        /// singleton each time.
        /// </summary>
        public WindowMainViewModel WindowMain => Locator.Current.GetService<WindowMainViewModel>();

        public PlayerViewModel AreaPlayer => Locator.Current.GetService<PlayerViewModel>();

        public OperatingViewModel AreaOperating => Locator.Current.GetService<OperatingViewModel>();

        public SourceCategoryViewModel AreaSource => Locator.Current.GetService<SourceCategoryViewModel>();
        public PassportViewModel Passport => Locator.Current.GetService<PassportViewModel>();

        public static bool IsAreaOperatingLoad = false;

        /// <summary>
        /// The save calls come first because they read the AreaSource view model, which belongs to
        /// the locator that is disposed afterwards.
        /// </summary>
        public static void Cleanup()
        {
            Instance.AreaSource.Text?.SaveCustomChange();
            Instance.AreaSource.SaveFileConvertTaskDictionary();
            Instance.AreaSource.SaveMaterialList();
            Instance.AreaSource.SaveReccloudMaterialList("");
            if (LazyInstance.IsValueCreated)
                Instance.Dispose();

            // Disposes the Splat locator itself, releasing the services registered in the
            // constructor.
            Locator.GetLocator().Dispose();

            //save common property
            Setting.Instance.Save();
            //save language
            LanguageManager.Cleanup();
        }
    }
}
