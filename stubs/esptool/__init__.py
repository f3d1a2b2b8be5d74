# Stand-in for esptool with an ESP32 board on the port: no board can be attached to a development
# machine and esptool is not installed there. Run as "python -m esptool" with stubs/ on
# PYTHONPATH. "version" prints a version line; "write_flash" writes each image at its offset
# into a flash image file beside the port (PORT.flash), as the board's flash would hold it.
