/*
 * Plugs the four communication layers into a ZWaveManager at run time. It loads an assembly with
 * Assembly.LoadFrom, creates the named type through its public parameterless constructor with
 * Activator.CreateInstance, and casts the result to the layer's interface. One overload uses fixed
 * serial-port file and type names, and another takes all eight names from the caller. LoadAssembly
 * replaces a single layer, chosen by the Layers value.
 */
using System;
using Pridevex.ZWave.Communication;

namespace Pridevex.ZWave.Runtime
{
	public class RuntimeManager
	{

		public enum Layers
		{ApplicationLayer, TransportLayer, SessionLayer, FrameLayer}
	
		/// <summary>
		/// Layers are set in order: application, transport, session, frame. The method stops at the
		/// first exception, and any layers already set stay assigned. This happens when a file is
		/// missing, when a type name is not found (GetType returns null and CreateInstance throws),
		/// or when the cast fails.
		/// </summary>
		public static void LoadAssemblies(ZWaveManager zWaveManager)
		{			
			System.Reflection.Assembly myAssembly = System.Reflection.Assembly.LoadFrom("Pridevex.ZWave.SerialPortApplication.dll");
			zWaveManager.ApplicationLayer = (IApplicationLayer)Activator.CreateInstance(myAssembly.GetType("Pridevex.ZWave.SerialPortApplication.ApplicationLayer"));
			
			myAssembly = System.Reflection.Assembly.LoadFrom("Pridevex.ZWave.SerialPortTransport.dll");
			zWaveManager.TransportLayer = (ITransportLayer)Activator.CreateInstance(myAssembly.GetType("Pridevex.ZWave.SerialPortTransport.TransportLayer"));
			
			myAssembly = System.Reflection.Assembly.LoadFrom("Pridevex.ZWave.SerialPortSession.dll");
			zWaveManager.SessionLayer = (ISessionLayer)Activator.CreateInstance(myAssembly.GetType("Pridevex.ZWave.SerialPortSession.SessionLayer"));
			
			myAssembly = System.Reflection.Assembly.LoadFrom("Pridevex.ZWave.SerialPortFrame.dll");
			zWaveManager.FrameLayer = (IFrameLayer)Activator.CreateInstance(myAssembly.GetType("Pridevex.ZWave.SerialPortFrame.FrameLayer"));
		}
		/// <summary>
		/// layerInstanceName must be the full namespace-qualified type name inside layerDllName. A
		/// Layers value outside the four cases still loads the assembly but assigns nothing.
		/// </summary>
		public static void LoadAssembly(ZWaveManager zWaveManager, Layers layer , string layerDllName, string layerInstanceName)
		{
			System.Reflection.Assembly myAssembly = System.Reflection.Assembly.LoadFrom(layerDllName);
			switch (layer)
			{
				case Layers.ApplicationLayer:
					zWaveManager.ApplicationLayer = (IApplicationLayer)Activator.CreateInstance(myAssembly.GetType(layerInstanceName));
					break;
				case Layers.FrameLayer:
					zWaveManager.FrameLayer = (IFrameLayer)Activator.CreateInstance(myAssembly.GetType(layerInstanceName));			
					break;
				case Layers.SessionLayer:
					zWaveManager.SessionLayer = (ISessionLayer)Activator.CreateInstance(myAssembly.GetType(layerInstanceName));				
					break;
				case Layers.TransportLayer:
					zWaveManager.TransportLayer = (ITransportLayer)Activator.CreateInstance(myAssembly.GetType(layerInstanceName));
					break;
				default:
					break;
			}
		}
		/// <summary>
		/// Same order and failure behaviour as the fixed-name overload, but every file and type
		/// name comes from the caller.
		/// </summary>
		internal static void LoadAssemblies(ZWaveManager zWaveManager, 
			string applicationLayerDllName, string applicationLayerInstanceName, 
			string transportLayerDllName, string transportLayerInstanceName,
			string sessionLayerDllName, string sessionLayerInstanceName,
			string frameLayerDllName, string frameLayerInstanceName)
		{			
			System.Reflection.Assembly myAssembly = System.Reflection.Assembly.LoadFrom(applicationLayerDllName);
			zWaveManager.ApplicationLayer = (IApplicationLayer)Activator.CreateInstance(myAssembly.GetType(applicationLayerInstanceName));
			
			myAssembly = System.Reflection.Assembly.LoadFrom(transportLayerDllName);
			zWaveManager.TransportLayer = (ITransportLayer)Activator.CreateInstance(myAssembly.GetType(transportLayerInstanceName));
			
			myAssembly = System.Reflection.Assembly.LoadFrom(sessionLayerDllName);
			zWaveManager.SessionLayer = (ISessionLayer)Activator.CreateInstance(myAssembly.GetType(sessionLayerInstanceName));
			
			myAssembly = System.Reflection.Assembly.LoadFrom(frameLayerDllName);
			zWaveManager.FrameLayer = (IFrameLayer)Activator.CreateInstance(myAssembly.GetType(frameLayerInstanceName));
		}
	}
}
