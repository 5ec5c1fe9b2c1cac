// Stand-in for the game's player movement (no game here): walk/sprint/crouch input, move speed, jumping and ground.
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

    public void SetInput(Vector2 move, bool sprint, bool crouch)
    {
        _moveInput = move.sqrMagnitude > 1f ? move.normalized : move;
        _sprintInput = sprint;
        _crouchInput = crouch;
    }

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
        Transform root = _player.Transform;
        Vector3 move = _player.CurPlayerRot * new Vector3(_moveInput.x, 0f, _moveInput.y) * CurrentMoveSpeed;
        Vector3 position = root.position + move * dt;
        if (!IsGrounded) VerticalSpeed -= _gravity * dt;
        float step = VerticalSpeed * dt;
        float floor = _floorY;
        if (Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 0.5f + Mathf.Max(0.05f, -step), GameInfo.CanJumpOnLayers, QueryTriggerInteraction.Ignore))
            floor = hit.point.y;
        position.y += step;
        if (position.y <= floor)
        {
            position.y = floor;
            VerticalSpeed = 0f;
            IsGrounded = true;
        }
        else if (VerticalSpeed <= 0f && !Physics.Raycast(position + Vector3.up * 0.05f, Vector3.down, 0.1f, GameInfo.CanJumpOnLayers, QueryTriggerInteraction.Ignore) && position.y > _floorY)
            IsGrounded = false;
        root.position = position;
    }
}
