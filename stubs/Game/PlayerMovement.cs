// Stand-in for the game's player movement (no game here): walk/sprint/crouch input, move speed, jumping back to the floor.
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

public class PlayerMovement : NetworkBehaviour
{
    public Player _player;
    public float _walkSpeed = 4f;
    public float _sprintSpeed = 6.5f;
    public float _crouchSpeedMultiplier = 0.5f;
    public float _jumpSpeed = 5f;
    public float _gravity = 20f;
    public Vector2 _moveInput;
    public bool _sprintInput;
    public bool _crouchInput;
    public float CurrentMoveSpeed;
    public float VerticalSpeed;
    public bool IsGrounded = true;
    public float _floorY;

    public Vector2 Input => _moveInput;

    public void SetFloor(float y)
    {
        _floorY = y;
        VerticalSpeed = 0f;
        IsGrounded = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMoveSpeed()
    {
        float speed = _sprintInput && !_crouchInput ? _sprintSpeed : _walkSpeed;
        CurrentMoveSpeed = _crouchInput ? speed * _crouchSpeedMultiplier : speed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        if (!IsGrounded || _player.BlockInputs || _player.Dying.IsDead) return;
        VerticalSpeed = _jumpSpeed;
        IsGrounded = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        UpdateMoveSpeed();
        if (_player.Dying.IsDead) return;
        float dt = Time.fixedDeltaTime;
        Vector3 position = _player.Transform.position + _player.CurPlayerRot * new Vector3(_moveInput.x, 0f, _moveInput.y) * (CurrentMoveSpeed * dt);
        if (!IsGrounded)
        {
            VerticalSpeed -= _gravity * dt;
            position.y += VerticalSpeed * dt;
            if (position.y <= _floorY) SetFloor(position.y = _floorY);
        }
        _player.Transform.position = position;
    }
}
