/*
 * Patches the game's health component's four-argument TakeDamage with a Harmony prefix that is
 * built at run time and with a fixed postfix. The prefix is emitted into a dynamic module because
 * the fourth parameter's enum type is known only through reflection, so no compiled C# signature
 * can name it. It passes the instance, damage by reference, the direction, the enum read as an int
 * and the third argument to UltronDamageBridge.Handle, which lets the controller for that health
 * object replace the damage. The postfix asks the same controller to check for death. Exceptions
 * in either hook are logged once and the damage call carries on.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PriviTix.Ultron
{
    /// <summary>Prefix bridge for adaptation + stagger; a failure lets normal damage continue.</summary>
    public static class UltronDamageBridge
    {
        /// <summary>
        /// Zero or negative damage never reaches the controller; otherwise damage becomes whatever
        /// OnDamaged returns, and because the assignment comes last, a throw anywhere before it
        /// leaves the original damage in place.
        /// </summary>
        public static void Handle(object instance, ref float damage, Vector3 direction, int type, object damager)
        {
            try
            {
                if (damage <= 0f) return;
                UltronController c = UltronController.ForHealth(instance);
                if (!c) return;
                damage = c.OnDamaged(damage, direction, type, damager);
            }
            catch (Exception e) { Log.WarnOnce("dmghook_e", "Ultron damage prefix failed (damage left unchanged): " + e.GetBaseException().Message); }
        }
    }

    internal static class UltronHooks
    {
        /// <summary>
        /// Shared dynamic module, created on the first Install that passes the signature check and
        /// reused by later calls.
        /// </summary>
        private static ModuleBuilder module;
        /// <summary>
        /// Incremented before each type is defined, so gate types are named UltronDamageGate1,
        /// UltronDamageGate2 and so on.
        /// </summary>
        private static int gates;

        /// <summary>
        /// Returns 1 when the patch is applied and 0 when the target is missing or its signature
        /// differs, so the caller can count active hooks; exceptions from emitting or patching
        /// propagate to the caller.
        /// </summary>
        internal static int Install(Harmony h)
        {
            Type health = R.Type("HealthHandler");
            MethodInfo m = health != null ? R.Method(health, "TakeDamage", 4) : null;
            if (m == null) { Log.WarnOnce("dmghook", "HealthHandler.TakeDamage missing: no adaptation/stagger."); return 0; }
            ParameterInfo[] ps = m.GetParameters();
            // The emitted IL depends on this shape: a float it can rewrite, a Vector3 it copies by
            // value, and an enum fourth parameter it reads as an int.
            if (ps[0].ParameterType != typeof(float) || ps[1].ParameterType != typeof(Vector3) || !ps[3].ParameterType.IsEnum)
            { Log.WarnOnce("dmghook_sig", "Unexpected TakeDamage signature: no adaptation/stagger."); return 0; }

            // The module is created once per process and reused, so each Install names its gate type
            // anew: a module holds a type name only once.
            if (module == null) module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PriviTix.Ultron.DamageGate"), AssemblyBuilderAccess.Run).DefineDynamicModule("DamageGate");
            TypeBuilder tb = module.DefineType("UltronDamageGate" + ++gates, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            // Harmony binds prefix parameters by name, so the extra parameters reuse the
            // original's names; damage, direction and the enum are by reference so the prefix can
            // write damage back and read the others in place.
            Type[] sig = { typeof(object), typeof(float).MakeByRefType(), typeof(Vector3).MakeByRefType(), ps[2].ParameterType, ps[3].ParameterType.MakeByRefType() };
            MethodBuilder mb = tb.DefineMethod("Before", MethodAttributes.Public | MethodAttributes.Static, typeof(void), sig);
            // __instance is the name Harmony uses to inject the patched object.
            mb.DefineParameter(1, ParameterAttributes.None, "__instance");
            mb.DefineParameter(2, ParameterAttributes.None, ps[0].Name);
            mb.DefineParameter(3, ParameterAttributes.None, ps[1].Name);
            mb.DefineParameter(4, ParameterAttributes.None, ps[2].Name);
            mb.DefineParameter(5, ParameterAttributes.None, ps[3].Name);
            ILGenerator il = mb.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            // Ldobj copies the Vector3 out of its reference because Handle takes it by value.
            il.Emit(OpCodes.Ldobj, typeof(Vector3));
            // Argument 4 is the enum by reference; Ldind_I4 reads it as a 32-bit int for Handle's
            // int parameter.
            il.Emit(OpCodes.Ldarg_S, (byte)4);
            il.Emit(OpCodes.Ldind_I4);
            // Argument 3, the original's third parameter, is pushed last to fill Handle's damager
            // slot.
            il.Emit(OpCodes.Ldarg_3);
            il.Emit(OpCodes.Call, typeof(UltronDamageBridge).GetMethod("Handle"));
            il.Emit(OpCodes.Ret);
            // Higher-priority prefixes run earlier, so prefixes with lower priority see the
            // adjusted damage; the postfix runs after the original method has applied it.
            h.Patch(m, new HarmonyMethod(tb.CreateType().GetMethod("Before")) { priority = Priority.High }, new HarmonyMethod(typeof(UltronHooks).GetMethod("AfterDamage", BindingFlags.Static | BindingFlags.NonPublic)), null);
            return 1;
        }

        /// <summary>
        /// Checks for death as soon as damage has been applied; the failure message expects a later
        /// per-frame check to catch it instead.
        /// </summary>
        private static void AfterDamage(object __instance)
        {
            try { UltronController c = UltronController.ForHealth(__instance); if (c) c.CheckDeath(); }
            catch (Exception e) { Log.WarnOnce("dmghook_post", "Ultron death check failed (detected next frame instead): " + e.GetBaseException().Message); }
        }
    }
}
