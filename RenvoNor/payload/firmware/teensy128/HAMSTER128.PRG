Stand-in placeholder for HAMSTER128.PRG. The maker's firmware is not part of this repository.
