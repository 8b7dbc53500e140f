/*
 * Runs a game session inside the engine loop. It starts the session, then on each active frame
 * updates inputs, ticks the session and updates layers in that order. It also draws the layers and
 * GUI layers, and disposes itself when the engine closes or the room changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core=Talnodor.TopDown.Core;
using TalvoVia;

namespace Talnodor.TopDown.Talnodor;

public sealed class TopDownClient:GameObject, IDisposable {
	Game? _attached;
	bool _disposed;

	public Core.IGameSession Session { get; }
	public IList<IClientInput> Inputs { get; }=new List<IClientInput>();
	public IList<IClientLayer> Layers { get; }=new List<IClientLayer>();

	public override void DrawGUI() {
		if(_disposed)
			return;
		foreach(var layer in Layers.OfType<IClientGuiLayer>())
			layer.DrawGui(Engine);
	}

	public TopDownClient(Core.IGameSession session):base("", false)=>Session=session;

	public override void Loop() {
		if(_disposed)
			return;
		// Subscribes only the first time, after Engine is available.
		if(_attached is null) {
			_attached=Engine;
			Engine.Closed+=Dispose;
			Engine.RoomChanged+=LeaveRoom;
		}
		Session.Start();
		// While the session is not active, inputs and layers are left untouched for that frame.
		if(Session.Status!=Core.SessionStatus.Active)
			return;
		foreach(var input in Inputs)
			input.Update(Engine, Engine.DeltaSeconds);
		Session.Tick();
		foreach(var layer in Layers)
			layer.Update(Engine.DeltaSeconds);
	}

	public override void Draw() {
		foreach(var layer in Layers) layer.Draw(Engine);
	}

	void LeaveRoom(string room)=>Dispose();

	/// <summary>
	/// Handlers are unsubscribed before the disposed check, so repeat calls only detach them. The
	/// session and layers are disposed once.
	/// </summary>
	public void Dispose() {
		var game=_attached;
		if(game!=null) {
			game.Closed-=Dispose;
			game.RoomChanged-=LeaveRoom;
			_attached=null;
		}
		if(_disposed)
			return;
		_disposed=true;
		Session.Dispose();
		foreach(var layer in Layers.OfType<IDisposable>()) layer.Dispose();
	}
}
