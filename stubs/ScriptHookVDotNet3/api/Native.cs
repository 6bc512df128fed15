// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): GTA.Native natives, answered by the handlers in World.Natives.
using System;

namespace GTA.Native
{
    public enum Hash : ulong
    {
        IS_PROJECTILE_TYPE_WITHIN_DISTANCE = 0x34318593248C8FB2,
        GET_PROJECTILE_OF_PROJECTILE_TYPE_WITHIN_DISTANCE = 0x82FDE6A57EE4EE44,
        IS_EXPLOSION_IN_SPHERE = 0xAB0F816885B0E483,
    }

    public class InputArgument
    {
        /// <summary>The value as the script passed it; an entity is passed as its handle, as the host does.</summary>
        public object Value { get; }
        public InputArgument(object value) { Value = value; }
        public static implicit operator InputArgument(bool value) { return new InputArgument(value); }
        public static implicit operator InputArgument(int value) { return new InputArgument(value); }
        public static implicit operator InputArgument(float value) { return new InputArgument(value); }
        public static implicit operator InputArgument(Enum value) { return new InputArgument(value); }
        public static implicit operator InputArgument(OutputArgument value) { return new InputArgument(value); }
    }

    public class OutputArgument : IDisposable
    {
        /// <summary>Written by the native's handler.</summary>
        public object Result { get; set; }
        public T GetResult<T>() { return Result == null ? default(T) : (T)Result; }
        public void Dispose() { }
    }

    public static class Function
    {
        static object Invoke(Hash hash, InputArgument[] arguments)
        {
            object[] args = Array.ConvertAll(arguments, a => a?.Value);
            return World.Natives.TryGetValue(hash, out Func<object[], object> handler) ? handler(args) : null;
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object r = Invoke(hash, arguments);
            return r == null ? default(T) : (T)r;
        }

        public static void Call(Hash hash, params InputArgument[] arguments) { Invoke(hash, arguments); }
    }
}
