/*
 * Handle given to a caller for one registered provider. Update, Draw and Dispose forward to the
 * owning preview with this handle. After Detach clears the owner, every one of those calls does
 * nothing.
 */
namespace ValheimMods.Common.InputSelection
{
    public sealed class InputPickerRegistration : System.IDisposable
    {
        private InputPickerPreview _owner;

        internal InputPickerRegistration(InputPickerPreview owner, InputPickerProvider provider)
        {
            _owner = owner;
            Provider = provider;
        }

        internal InputPickerProvider Provider { get; }

        public void Update()
        {
            _owner?.Update(this);
        }

        public void Draw()
        {
            _owner?.Draw(this);
        }

        public void Dispose()
        {
            _owner?.Unregister(this);
        }

        internal void Detach()
        {
            _owner = null;
        }
    }
}
