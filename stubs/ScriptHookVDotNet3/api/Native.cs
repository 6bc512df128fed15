// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): GTA.Native natives, answered by handlers that the world registers.
using System;
using System.Collections.Generic;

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
        public object Result { get; set; }
        public T GetResult<T>() { return Result == null ? default(T) : (T)Result; }
        public void Dispose() { }
    }

    public static class Function
    {
        /// <summary>The world's answer to each native; a native with no handler does nothing and answers default.</summary>
        public static readonly Dictionary<Hash, Func<object[], object>> Handlers = new Dictionary<Hash, Func<object[], object>>();

        static object Invoke(Hash hash, InputArgument[] arguments)
        {
            object[] args = Array.ConvertAll(arguments, a => a?.Value);
            return Handlers.TryGetValue(hash, out Func<object[], object> h) ? h(args) : null;
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object r = Invoke(hash, arguments);
            return r == null ? default(T) : (T)r;
        }

        public static void Call(Hash hash, params InputArgument[] arguments) { Invoke(hash, arguments); }
    }
}
