/*
 * Registers MainViewModel with MVVM Light's SimpleIoc as the service locator once; Main resolves
 * it, getting SimpleIoc's shared instance on every read.
 */
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;

namespace harmony
{
    public class ViewModelLocator
    {
        // ※このメソッドを変更しないででください
        static ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            SimpleIoc.Default.Register<MainViewModel>();
        }

        public MainViewModel Main => ServiceLocator.Current.GetInstance<MainViewModel>();

        public static void Cleanup()
        {
        }
    }
}
