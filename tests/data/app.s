@ A tiny Thumb firmware whose .elf and .map stand in for a real build's output.
    .syntax unified
    .thumb
    .text
    .global main
    .type main, %function
    .thumb_func
main:
    bl read_sensor
    b main
    .size main, . - main

    .type read_sensor, %function
    .thumb_func
read_sensor:
    movs r0, #0
    ldr r0, [r0, #1]
    bx lr
    .size read_sensor, . - read_sensor
